/*
 * Runs cleanup in a separate elevated copy of the same executable and passes data through files in
 * a per-user folder. The launching side writes a DPAPI-protected JSON request, starts the worker
 * with that path, waits, and reads a JSON status file the worker writes beside it. Both files are
 * deleted afterward. The worker validates the path, decrypts the request and checks the session's
 * cleanup permission and the server address. It then revalidates the session, runs the cleanup
 * engine, uploads the report archive, and writes either success or the exception message as
 * status.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

/// <summary>
/// Written by the worker and read back by the launcher, both using the same Web-default JSON
/// options.
/// </summary>
public sealed record CleanupLaunchStatus(
    bool Success,
    string Message,
    SupportUploadReceipt? Upload,
    bool RebootRecommended);

/// <summary>
/// Travels only inside the protected request file, never on the command line.
/// </summary>
internal sealed record CleanupLaunchRequest(
    string ServerUrl,
    StartSupportSessionResponse Session,
    string ConsentVersion,
    DateTimeOffset ConsentAcceptedAt,
    string ConsentText);

public static class CleanupLaunchCoordinator
{
    public static async Task<CleanupLaunchStatus> RunElevatedAsync(
        string serverUrl,
        StartSupportSessionResponse session,
        string consentVersion,
        DateTimeOffset consentAcceptedAt,
        string consentText,
        CancellationToken cancellationToken)
    {
        // Must be the same folder that ValidateRequestPath expects, or the worker rejects the
        // request.
        var workingDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalvobex",
            "Support");
        Directory.CreateDirectory(workingDirectory);

        // The "N" format gives 32 hex digits without hyphens. The status name matches what the
        // worker derives with Path.ChangeExtension: cleanup-<id>.request becomes
        // cleanup-<id>.status.json.
        var operationId = Guid.NewGuid().ToString("N");
        var requestPath = Path.Combine(workingDirectory, $"cleanup-{operationId}.request");
        var statusPath = Path.Combine(workingDirectory, $"cleanup-{operationId}.status.json");
        var request = new CleanupLaunchRequest(
            serverUrl,
            session,
            consentVersion,
            consentAcceptedAt,
            consentText);
        // With CurrentUser scope, the worker can decrypt only if elevation keeps the same user
        // account, whose local application data also sets the folder it accepts.
        var protectedRequest = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions()),
            optionalEntropy: null,
            DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(requestPath, protectedRequest, cancellationToken);

        try
        {
            using var process = StartElevatedWorker("--srw-cleanup", requestPath, "cleanup");
            // Cancellation only stops this wait; the worker keeps running. The exit code is never
            // read, so the outcome depends entirely on the status file.
            await process.WaitForExitAsync(cancellationToken);
            // The worker writes no status if it fails before it has decoded the request, for
            // example when the path is rejected.
            if (!File.Exists(statusPath))
            {
                return new CleanupLaunchStatus(
                    false,
                    "The cleanup process ended without returning a report.",
                    null,
                    false);
            }

            await using var statusStream = File.OpenRead(statusPath);
            var status = await JsonSerializer.DeserializeAsync<CleanupLaunchStatus>(
                statusStream,
                JsonOptions(),
                cancellationToken);
            // Deserialization gives null when the file holds the JSON literal null.
            return status ?? new CleanupLaunchStatus(
                false,
                "The cleanup status was empty.",
                null,
                false);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The filter catches only code 1223; any other Win32 error propagates to the caller.
            return new CleanupLaunchStatus(
                false,
                "Administrator approval was cancelled.",
                null,
                false);
        }
        finally
        {
            // Runs on every path, cancellation included; TryDelete swallows only IOException.
            TryDelete(requestPath);
            TryDelete(statusPath);
        }
    }

    /// <summary>
    /// Returns 0 on success and 1 on any failure. Its result reaches the launcher only through the
    /// status file.
    /// </summary>
    public static async Task<int> RunElevatedWorkerAsync(string requestPath, CancellationToken cancellationToken = default)
    {
        CleanupLaunchRequest? request = null;
        string? statusPath = null;
        try
        {
            // Runs before anything is read. A rejected path leaves statusPath null, so no status
            // file is written.
            requestPath = ValidateRequestPath(requestPath);
            statusPath = Path.ChangeExtension(requestPath, ".status.json");
            var protectedRequest = await File.ReadAllBytesAsync(requestPath, cancellationToken);
            var decrypted = ProtectedData.Unprotect(
                protectedRequest,
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
            request = JsonSerializer.Deserialize<CleanupLaunchRequest>(decrypted, JsonOptions())
                ?? throw new InvalidOperationException("The cleanup authorization request was empty.");
            // Deleted right after decryption, so the protected request does not linger through a
            // long cleanup.
            TryDelete(requestPath);

            if (!request.Session.AllowCleanup)
                throw new InvalidOperationException("This support session does not authorize SRW cleanup.");

            // The URL comes from a file rather than the live session, so it is checked again
            // before any network use.
            ValidateServerUrl(request.ServerUrl);
            using var client = new SupportClient(request.ServerUrl);
            client.ResumeSession(request.Session);
            // The session is confirmed with the server before any cleanup work starts.
            await client.ValidateSessionAsync(cancellationToken);

            var report = await SrwCleanupEngine.RunAsync(
                request.ConsentVersion,
                request.ConsentAcceptedAt,
                request.ConsentText,
                cancellationToken);
            var archivePath = await SrwCleanupEngine.CreateReportArchiveAsync(report, cancellationToken);
            try
            {
                // The upload comes before the success status, so a success result always carries a
                // receipt.
                var receipt = await client.UploadAsync(archivePath, "cleanup", null, cancellationToken);
                await WriteStatusAsync(
                    statusPath,
                    new CleanupLaunchStatus(
                        true,
                        "SRW cleanup finished and the audit report was uploaded.",
                        receipt,
                        report.RebootRecommended),
                    cancellationToken);
                return 0;
            }
            finally
            {
                // The archive's folder is removed whether or not the upload succeeded.
                TryDeleteDirectory(Path.GetDirectoryName(archivePath));
            }
        }
        catch (Exception ex)
        {
            // A status is written only once the request was decoded. CancellationToken.None lets a
            // cancellation still be reported.
            if (request is not null && statusPath is not null)
            {
                await WriteStatusAsync(
                    statusPath,
                    new CleanupLaunchStatus(false, ex.Message, null, false),
                    CancellationToken.None);
            }
            return 1;
        }
        finally
        {
            // Only a path that passed validation is deleted; statusPath is set right after it does.
            if (statusPath is not null) TryDelete(requestPath);
        }
    }

    /// <summary>
    /// Starts this same executable as an elevated worker with its argument and file path; a
    /// declined prompt surfaces as Win32Exception 1223.
    /// </summary>
    internal static Process StartElevatedWorker(string argument, string path, string what)
    {
        // Shell execution is required for the "runas" verb, which asks for elevation.
        var startInfo = new ProcessStartInfo(
            Environment.ProcessPath
                ?? throw new InvalidOperationException("The application executable path could not be determined."))
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Normal,
        };
        // ArgumentList quotes each entry separately, so a path with spaces arrives as one
        // argument.
        startInfo.ArgumentList.Add(argument);
        startInfo.ArgumentList.Add(path);

        return Process.Start(startInfo)
            ?? throw new InvalidOperationException($"The elevated {what} process could not be started.");
    }

    private static async Task WriteStatusAsync(
        string path,
        CleanupLaunchStatus status,
        CancellationToken cancellationToken)
    {
        // File.Create truncates any existing file at the path.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, status, JsonOptions(), cancellationToken);
    }

    /// <summary>
    /// Builds fresh options on every call. Web defaults use camelCase names and read property names
    /// case-insensitively.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// The worker runs elevated, so it accepts only a cleanup-*.request file (or the other elevated
    /// workers' own prefix and extension) directly inside the per-user support folder; full paths
    /// are compared so relative segments cannot escape it.
    /// </summary>
    internal static string ValidateRequestPath(string path, string prefix = "cleanup-", string extension = ".request")
    {
        // Both paths are fully resolved, so a path like Support\..\cleanup-x.request resolves to
        // the parent folder and fails the directory match. Files in subfolders fail too, because
        // the directory must be equal, not just a prefix.
        var expectedDirectory = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalvobex",
            "Support"));
        var full = Path.GetFullPath(path);
        var name = Path.GetFileName(full);
        if (!(name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
              full.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) ||
            !string.Equals(Path.GetDirectoryName(full), expectedDirectory, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The elevated request path was not recognized.");
        }

        return full;
    }

    internal static void ValidateServerUrl(string value)
    {
        // Only https is accepted, or plain http when the host is loopback; relative or malformed
        // values fail TryCreate.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            throw new InvalidOperationException("The support server address is not approved.");
        }
    }

    private static void TryDelete(string path)
    {
        // A missing file does not make File.Delete throw; exceptions other than IOException, such
        // as access denied, propagate.
        try { File.Delete(path); } catch (IOException) { }
    }

    private static void TryDeleteDirectory(string? path)
    {
        try
        {
            // A null or blank path, as GetDirectoryName may return, is skipped.
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (IOException) { }
    }
}
