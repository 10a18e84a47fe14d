using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public sealed record ScreenAgentInstallStatus(
    bool Success,
    string Message,
    string? BackupPath,
    bool RebootRecommended);

/// <summary>Percent is 0 to 100; the "Installation" phase has none worth showing.</summary>
public sealed record ScreenAgentInstallProgress(string Phase, string Detail, double Percent);

internal sealed record ScreenAgentInstallRequest(
    string ServerUrl,
    StartSupportSessionResponse Session,
    ScreenAgentInstallManifest Manifest,
    ScreenAgentState State,
    bool RemoveForRepair,
    string? ResumeEmail);

/// <summary>
/// Installs ScreenAgent with an approved profile, or removes it for the NRTC repair, in an
/// elevated copy of this program, as CleanupLaunchCoordinator does for cleanup.
/// </summary>
public static class ScreenAgentInstallCoordinator
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static async Task<ScreenAgentInstallStatus> RunElevatedAsync(
        string serverUrl,
        StartSupportSessionResponse session,
        ScreenAgentInstallManifest manifest,
        ScreenAgentState state,
        IProgress<ScreenAgentInstallProgress> progress,
        CancellationToken cancellationToken,
        bool removeForRepair,
        string? resumeEmail)
    {
        var workingDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvobex", "Support");
        Directory.CreateDirectory(workingDirectory);
        var requestPath = Path.Combine(workingDirectory, $"screenagent-{Guid.NewGuid():N}.request");
        var statusPath = Path.ChangeExtension(requestPath, ".status.json");
        var progressPath = Path.ChangeExtension(requestPath, ".progress.json");
        // The request carries the session, so only this Windows account can read it back.
        await File.WriteAllBytesAsync(requestPath, ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(
                new ScreenAgentInstallRequest(serverUrl, session, manifest, state, removeForRepair, resumeEmail), JsonOptions),
            null, DataProtectionScope.CurrentUser), cancellationToken);

        try
        {
            using var process = CleanupLaunchCoordinator.StartElevatedWorker("--screenagent-install", requestPath, "ScreenAgent");

            // The worker cannot report through a pipe across elevation, so its progress file is
            // polled and each new phase is passed on.
            var exit = process.WaitForExitAsync(cancellationToken);
            ScreenAgentInstallProgress? last = null;
            while (!exit.IsCompleted)
            {
                await Task.WhenAny(exit, Task.Delay(500, cancellationToken));
                var update = await ReadJsonAsync<ScreenAgentInstallProgress>(progressPath, cancellationToken);
                if (update is not null && update != last) progress.Report(last = update);
            }
            await exit;

            return await ReadJsonAsync<ScreenAgentInstallStatus>(statusPath, cancellationToken)
                ?? new ScreenAgentInstallStatus(false, "The ScreenAgent process ended without returning a result.", null, false);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            return new ScreenAgentInstallStatus(false, "Administrator approval was cancelled.", null, false);
        }
        finally
        {
            foreach (var path in new[] { requestPath, statusPath, progressPath })
                try { File.Delete(path); } catch (IOException) { }
        }
    }

    public static async Task<int> RunElevatedWorkerAsync(string requestPath)
    {
        ScreenAgentInstallRequest? request = null;
        string? statusPath = null;
        try
        {
            requestPath = CleanupLaunchCoordinator.ValidateRequestPath(requestPath, "screenagent-", ".request");
            statusPath = Path.ChangeExtension(requestPath, ".status.json");
            var progressPath = Path.ChangeExtension(requestPath, ".progress.json");
            request = JsonSerializer.Deserialize<ScreenAgentInstallRequest>(
                ProtectedData.Unprotect(await File.ReadAllBytesAsync(requestPath), null, DataProtectionScope.CurrentUser), JsonOptions)
                ?? throw new InvalidOperationException("The ScreenAgent request was empty.");
            File.Delete(requestPath);

            // Installing is authorized by the same session flag as cleanup.
            if (!request.Session.AllowCleanup)
                throw new InvalidOperationException("This support session does not authorize software installation.");
            CleanupLaunchCoordinator.ValidateServerUrl(request.ServerUrl);
            using var client = new SupportClient(request.ServerUrl);
            client.ResumeSession(request.Session);
            await client.ValidateSessionAsync(CancellationToken.None);

            async Task Report(string phase, string detail, double percent) =>
                await WriteJsonAsync(progressPath, new ScreenAgentInstallProgress(phase, detail, percent));
            var status = request.RemoveForRepair
                ? await RemoveAsync(request, Report)
                : await InstallAsync(request, client, Report);
            await WriteJsonAsync(statusPath, status);
            return status.Success ? 0 : 1;
        }
        catch (Exception exception)
        {
            // Nothing is written next to a path that was not recognized or a request not read.
            if (request is not null && statusPath is not null)
                await WriteJsonAsync(statusPath, new ScreenAgentInstallStatus(false, exception.Message, null, false));
            return 1;
        }
        finally
        {
            // Only a path that passed validation is deleted; statusPath is set right after it does.
            if (statusPath is not null)
                try { File.Delete(requestPath); } catch (IOException) { }
        }
    }

    private static async Task<ScreenAgentInstallStatus> InstallAsync(
        ScreenAgentInstallRequest request,
        SupportClient client,
        Func<string, string, double, Task> report)
    {
        var manifest = request.Manifest;
        var startedAt = DateTimeOffset.UtcNow;
        await report("Verifying profile", $"Loading the approved {manifest.ProfileName} profile.", 35);
        var profile = await client.GetScreenAgentProfileAsync(CancellationToken.None, manifest.ProfileName);
        var (ini, json) = VerifyProfile(manifest, profile);

        await report("Downloading", "Downloading and verifying the NICE installer.", 45);
        CleanupLaunchCoordinator.ValidateServerUrl(manifest.InstallerUrl);
        // An administrators-only folder, so nothing can swap the installer after it is verified.
        var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "Temp", $"Dalvobex-ScreenAgent-{Guid.NewGuid():N}")).FullName;
        try
        {
            var installer = Path.Combine(folder, "ScreenAgent.msi");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            await using (var download = await http.GetStreamAsync(manifest.InstallerUrl))
            await using (var file = File.Create(installer))
                await download.CopyToAsync(file);
            VerifyInstaller(manifest, installer);
            VerifySigner(manifest, installer);

            await report("Backing up", "Saving the current ScreenAgent configuration in encrypted form.", 55);
            var backupPath = BackUpConfiguration();

            var installed = ScreenAgentScanner.InstalledProducts(manifest)
                .Any(product => string.Equals(product.Version, manifest.ProductVersion, StringComparison.OrdinalIgnoreCase));
            var exitCode = 0;
            if (!installed)
            {
                await report("Installation", $"Installing ScreenAgent {manifest.ProductVersion}. This may take several minutes.", 60);
                exitCode = await RunMsiexecAsync(["/i", installer, "/qn", "/norestart", .. InstallerProperties(manifest)]);
            }

            await report("Configuring", $"Writing the {manifest.ProfileName} configuration.", 80);
            var configured = exitCode is 0 or 3010 or 1641;
            if (configured)
            {
                WriteConfiguration(ScreenAgentScanner.IniPath, ini, profile);
                WriteConfiguration(ScreenAgentScanner.JsonPath, json, profile);
            }

            await report("Validating", "Checking the installation and sending the report to Dalvobex support.", 90);
            var after = ScreenAgentScanner.Scan(manifest);
            var installationReport = BuildReport(request, startedAt, exitCode, backupPath, ValidateInstallation(manifest, after, exitCode, installed));
            await UploadReportAsync(client, installationReport);
            // The NRTC reinstall is the repair's last step, so its checkpoint ends here.
            if (installationReport.Success && ScreenAgentScanner.KindOf(manifest.ProfileName) == ScreenAgentProfileKind.Nrtc)
                ScreenAgentRepairCheckpoint.Clear();
            return new ScreenAgentInstallStatus(
                installationReport.Success,
                installationReport.Success
                    ? $"ScreenAgent {manifest.ProductVersion} is installed with the {manifest.ProfileName} profile."
                    : "ScreenAgent could not be installed: " + string.Join(" ", installationReport.Checks
                        .Where(check => check.Status == "fail").Select(check => check.Detail)),
                backupPath,
                installationReport.RebootRecommended);
        }
        finally
        {
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    private static async Task<ScreenAgentInstallStatus> RemoveAsync(
        ScreenAgentInstallRequest request,
        Func<string, string, double, Task> report)
    {
        var manifest = request.Manifest;
        if (request.ResumeEmail is null)
            throw new InvalidOperationException("An email is needed to resume the repair after the restart.");
        await report("Backing up", "Saving the current ScreenAgent configuration in encrypted form.", 40);
        var backupPath = BackUpConfiguration();

        await report("Installation", "Removing ScreenAgent. This may take several minutes.", 60);
        foreach (var product in ScreenAgentScanner.InstalledProducts(manifest))
        {
            var exitCode = await RunMsiexecAsync(["/x", product.ProductCode!, "/qn", "/norestart"]);
            // 1605: the product was already gone.
            if (exitCode is not (0 or 1605 or 3010 or 1641))
                throw new InvalidOperationException($"The ScreenAgent uninstaller ended with exit code {exitCode}.");
        }
        if (ScreenAgentScanner.Scan(manifest).Profile != ScreenAgentProfileKind.NotInstalled)
            throw new InvalidOperationException("ScreenAgent is still installed after the uninstaller finished.");

        ScreenAgentRepairCheckpoint.Arm(request.ResumeEmail);
        return new ScreenAgentInstallStatus(true, "ScreenAgent was removed. Restart Windows to continue the repair.", backupPath, true);
    }

    /// <summary>
    /// The profile must carry exactly the keys and templates the manifest's SHA-256 values name;
    /// returns the decoded templates.
    /// </summary>
    internal static (string? Ini, string? Json) VerifyProfile(ScreenAgentInstallManifest manifest, ScreenAgentInstallProfile profile)
    {
        if (!ScreenAgentScanner.Matches(manifest.AccessKeyIdSha256, ScreenAgentScanner.Sha256(profile.AccessKeyId)) ||
            !ScreenAgentScanner.Matches(manifest.AccessKeySecretSha256, ScreenAgentScanner.Sha256(profile.AccessKeySecret)))
            throw new InvalidOperationException("The ScreenAgent access keys do not match the approved manifest.");
        return (Template(profile.IniTemplateBase64, manifest.IniTemplateSha256, "configFile.ini"),
            Template(profile.JsonTemplateBase64, manifest.JsonTemplateSha256, "config.json"));
    }

    private static string? Template(string? base64, string? expectedSha256, string name)
    {
        if (base64 is null && expectedSha256 is null) return null;
        var bytes = base64 is null ? null : Convert.FromBase64String(base64);
        if (bytes is null || !ScreenAgentScanner.Matches(expectedSha256, ScreenAgentScanner.Sha256(bytes)))
            throw new InvalidOperationException($"The ScreenAgent {name} template does not match the approved manifest.");
        return Encoding.UTF8.GetString(bytes);
    }

    internal static void VerifyInstaller(ScreenAgentInstallManifest manifest, string path)
    {
        if (new FileInfo(path).Length != manifest.InstallerSizeBytes)
            throw new InvalidOperationException("The downloaded ScreenAgent installer is not the expected size.");
        using var stream = File.OpenRead(path);
        if (!ScreenAgentScanner.Matches(manifest.InstallerSha256, Convert.ToHexString(SHA256.HashData(stream))))
            throw new InvalidOperationException("The downloaded ScreenAgent installer does not match the approved SHA-256.");
    }

    /// <summary>The installer's Authenticode signer must be the approved certificate.</summary>
    private static void VerifySigner(ScreenAgentInstallManifest manifest, string path)
    {
        string thumbprint;
        try
        {
            // X509CertificateLoader reads no Authenticode signature, so the older API stays here.
#pragma warning disable SYSLIB0057
            using var signer = X509Certificate.CreateFromSignedFile(path);
#pragma warning restore SYSLIB0057
            thumbprint = signer.GetCertHashString();
        }
        catch (CryptographicException)
        {
            throw new InvalidOperationException("The downloaded ScreenAgent installer is not signed.");
        }
        if (!string.Equals(thumbprint, manifest.SignerThumbprint, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The ScreenAgent installer is not signed by the approved publisher.");
    }

    /// <summary>The manifest's settings, passed to the installer as public properties.</summary>
    private static IEnumerable<string> InstallerProperties(ScreenAgentInstallManifest manifest) =>
    [
        $"INSTALLPATH={manifest.InstallPath}",
        $"REGIONTYPE={manifest.RegionType}",
        $"RESOLVEUSER={manifest.ResolveUser}",
        $"FRAMEPERSECOND={manifest.FramePerSecond}",
        $"RESOLUTIONLEVEL={manifest.ResolutionLevel}",
        $"LOADCERTIFICATES={(manifest.LoadCertificates ? 1 : 0)}",
        $"STATISTICS={(manifest.Statistics ? 1 : 0)}",
        $"LOCALPORT={manifest.LocalPort}",
        $"UDPPORTS={string.Join(',', manifest.UdpPorts)}"
    ];

    /// <summary>{{AccessKeyId}} and {{AccessKeySecret}} in a template stand for the profile's keys.</summary>
    private static void WriteConfiguration(string path, string? template, ScreenAgentInstallProfile profile)
    {
        if (template is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, template
            .Replace("{{AccessKeyId}}", profile.AccessKeyId, StringComparison.Ordinal)
            .Replace("{{AccessKeySecret}}", profile.AccessKeySecret, StringComparison.Ordinal));
    }

    /// <summary>Both config files, encrypted for this Windows account; null when neither exists.</summary>
    private static string? BackUpConfiguration()
    {
        var files = new[] { ScreenAgentScanner.IniPath, ScreenAgentScanner.JsonPath }
            .Where(File.Exists)
            .ToDictionary(path => path, path => Convert.ToBase64String(File.ReadAllBytes(path)));
        if (files.Count == 0) return null;
        var folder = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvobex", "ScreenAgent", "Backups")).FullName;
        var path = Path.Combine(folder, $"screenagent-config-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}.bin");
        File.WriteAllBytes(path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(files, JsonOptions), null, DataProtectionScope.CurrentUser));
        return path;
    }

    /// <summary>One check per step: the installer, the installed version and the profile in force.</summary>
    internal static IReadOnlyList<ScreenAgentValidationItem> ValidateInstallation(
        ScreenAgentInstallManifest manifest, ScreenAgentState after, int exitCode, bool installerSkipped) =>
    [
        installerSkipped
            ? new("Installer", "pass", $"Version {manifest.ProductVersion} was already installed; the installer was skipped.")
            : exitCode is 0 or 3010 or 1641
                ? new("Installer", "pass", $"The installer finished with exit code {exitCode}.")
                : new("Installer", "fail", $"The installer ended with exit code {exitCode}."),
        after.InstalledVersion == manifest.ProductVersion
            ? new("Version", "pass", $"ScreenAgent {after.InstalledVersion} is installed.")
            : new("Version", "fail", $"ScreenAgent {after.InstalledVersion ?? "is not"} installed; {manifest.ProductVersion} was expected."),
        after.Profile == ScreenAgentScanner.KindOf(manifest.ProfileName)
            ? new("Profile", "pass", $"The {manifest.ProfileName} profile is configured.")
            : new("Profile", "fail", $"The configuration holds the {after.Profile} profile, not {manifest.ProfileName}.")
    ];

    /// <summary>Success means no check failed; 3010 and 1641 are Windows Installer's restart codes.</summary>
    internal static ScreenAgentInstallationReport BuildReport(
        ScreenAgentInstallRequest request,
        DateTimeOffset startedAt,
        int installerExitCode,
        string? backupPath,
        IReadOnlyList<ScreenAgentValidationItem> checks) => new(
        startedAt,
        DateTimeOffset.UtcNow,
        Environment.MachineName,
        Environment.UserName,
        request.Manifest.ProfileName,
        request.State.Profile == ScreenAgentProfileKind.NotInstalled ? null : request.State.Profile.ToString(),
        request.State.InstalledVersion,
        request.Manifest.ProductVersion,
        installerExitCode,
        backupPath,
        checks,
        checks.All(check => check.Status != "fail"),
        installerExitCode is 3010 or 1641);

    private static async Task UploadReportAsync(SupportClient client, ScreenAgentInstallationReport report)
    {
        var folder = Directory.CreateTempSubdirectory("Dalvobex-ScreenAgent-Report-").FullName;
        try
        {
            var archivePath = Path.Combine(folder, "screenagent-installation-report.zip");
            await using (var output = File.Create(archivePath))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            await using (var entry = archive.CreateEntry("screenagent-installation-report.json", CompressionLevel.Optimal).Open())
                await JsonSerializer.SerializeAsync(entry, report, JsonOptions);
            await client.UploadAsync(archivePath, "screenagent", null, CancellationToken.None);
        }
        finally
        {
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    private static async Task<int> RunMsiexecAsync(IReadOnlyList<string> arguments)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe")) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows Installer could not be started.");
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    private static async Task<T?> ReadJsonAsync<T>(string path, CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(path)) return default;
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            // The worker may be rewriting the file; the next poll reads it whole.
            return default;
        }
    }

    internal static async Task WriteJsonAsync<T>(string path, T value)
    {
        // The launcher polls the progress file while the worker writes it, so the reader is let in.
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete);
        await JsonSerializer.SerializeAsync(stream, value, JsonOptions);
    }
}

/// <summary>
/// The NRTC repair's state between the removal and the reinstall, across a Windows restart:
/// stored per user and encrypted, with the boot it was armed in.
/// </summary>
internal static class ScreenAgentRepairCheckpoint
{
    private sealed record Checkpoint(string Email, string RemovedAtBoot, bool ResumeTaken);

    private static string CheckpointPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvobex", "ScreenAgent", "repair-checkpoint.bin");

    /// <summary>A removal was done and its reinstall is not.</summary>
    internal static bool Pending => File.Exists(CheckpointPath);

    /// <summary>Proven as WindowsAppRepair proves it: the boot stored at removal is no longer the current one.</summary>
    internal static bool HasRestarted() =>
        Read() is { } checkpoint && WindowsAppRepair.BootChanged(checkpoint.RemovedAtBoot, RepairRestart.BootIdentity());

    /// <summary>The stored email, once, and only after a proven restart; null otherwise.</summary>
    internal static string? TakeResumeEmail()
    {
        if (Read() is not { ResumeTaken: false } checkpoint || !HasRestarted()) return null;
        Write(checkpoint with { ResumeTaken = true });
        return checkpoint.Email;
    }

    internal static void Arm(string email) => Write(new Checkpoint(email,
        new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(RepairRestart.BootIdentity()).ToUniversalTime()).ToString("o"),
        false));

    internal static void Clear() => File.Delete(CheckpointPath);

    private static Checkpoint? Read() =>
        File.Exists(CheckpointPath)
            ? JsonSerializer.Deserialize<Checkpoint>(ProtectedData.Unprotect(File.ReadAllBytes(CheckpointPath), null, DataProtectionScope.CurrentUser))
            : null;

    private static void Write(Checkpoint checkpoint)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CheckpointPath)!);
        File.WriteAllBytes(CheckpointPath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(checkpoint), null, DataProtectionScope.CurrentUser));
    }
}
