/*
 * Collects recent ScreenAgent log files into a size-capped zip and uploads it to the server given
 * by MainWindow.GetDefaultServerUrl, returning an exit code. RunAsync checks the key and install
 * location, has CollectLogsAsync write the archive, then posts it. Headers carry the key, device
 * name, client version, collection status and the encoded Windows account. The archive is fully
 * written and closed before the upload opens it, and it is deleted afterwards whatever the
 * outcome.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public sealed record BelvotoLogCollectionResult(
    string ArchivePath,
    string Status,
    int FileCount);

public static class BelvotoModeCoordinator
{
    /// <summary>
    /// Caps the total source bytes copied across all logs at 20 MiB, measured before compression.
    /// </summary>
    private const long MaximumArchiveSourceBytes = 20L * 1024 * 1024;
    private const int MaximumLogFiles = 10;

    /// <summary>
    /// Exit codes: 0 uploaded, 1 other failure, 2 blank key, 3 not running from the install folder,
    /// 4 key rejected (401), 5 rate limited (429), 6 cancelled.
    /// </summary>
    public static async Task<int> RunAsync(string? ingestionKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ingestionKey)) return 2;
        if (!IsInstalledCopy(AppContext.BaseDirectory)) return 3;
        var tempRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvobex", "BelvotoTelemetry");
        Directory.CreateDirectory(tempRoot);
        var archivePath = Path.Combine(tempRoot, $"screenagent-{Guid.NewGuid():N}.zip");
        try
        {
            var artifacts = await CollectLogsAsync(archivePath, cancellationToken: cancellationToken);
            // The trailing slash makes the relative "api/v1/..." path append to the base path
            // rather than replace its last segment.
            using var http = new HttpClient { BaseAddress = new Uri(MainWindow.GetDefaultServerUrl().TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(2) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-BELVOTO-Key", ingestionKey.Trim());
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-BELVOTO-Device", Environment.MachineName);
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-BELVOTO-Client-Version", GetClientVersion());
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-BELVOTO-Log-Status", artifacts.Status);
            // Base64 of the UTF-8 bytes keeps the header ASCII even when the account name or
            // profile path has non-ASCII characters.
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-BELVOTO-Windows-User", Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.UserDomainName + "\\" + Environment.UserName)));
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-BELVOTO-Windows-Profile", Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))));

            // Safe to open here because CollectLogsAsync disposes its zip before returning, which
            // writes the archive's central directory.
            await using var stream = new FileStream(artifacts.ArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            using var content = new StreamContent(stream);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            using var response = await http.PostAsync("api/v1/belvoto/reports", content, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => 4,
                    HttpStatusCode.TooManyRequests => 5,
                    _ => 1,
                };
            }
            // The receipt is discarded, but a body that is not valid JSON throws and ends up as
            // exit code 1.
            await response.Content.ReadFromJsonAsync<BelvotoTelemetryUploadReceipt>(cancellationToken);
            return 0;
        }
        catch (OperationCanceledException)
        {
            // HttpClient also reports its two-minute timeout as a TaskCanceledException, so a
            // timeout returns 6 as well.
            return 6;
        }
        catch
        {
            return 1;
        }
        finally
        {
            // Runs on every path, including a failure during collection; File.Delete does not
            // throw when the file was never created.
            TryDelete(archivePath);
        }
    }

    internal static bool IsInstalledCopy(string baseDirectory, string? localApplicationData = null)
    {
        localApplicationData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var installRoot = Path.GetFullPath(Path.Combine(localApplicationData, "Dalvobex", "Network Qualification"));
        // Only the trailing separator is trimmed, so "...\Network Qualification\" matches the
        // install root, case-insensitively.
        var currentDirectory = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(currentDirectory, installRoot, StringComparison.OrdinalIgnoreCase);
    }

    internal static async Task<BelvotoLogCollectionResult> CollectLogsAsync(
        string archivePath,
        string? logDirectory = null,
        DateTimeOffset? now = null,
        CancellationToken cancellationToken = default)
    {
        logDirectory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScreenAgent", "logs");
        var cutoff = (now ?? DateTimeOffset.Now).AddDays(-7);
        var available = Directory.Exists(logDirectory)
            ? Directory.EnumerateFiles(logDirectory, "*.log", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .Where(file => file.Exists)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToArray()
            : [];
        // Files are already ordered newest first, so this keeps up to ten files written in the
        // last seven days.
        var selected = available
            .Where(file => file.LastWriteTimeUtc >= cutoff.UtcDateTime)
            .Take(MaximumLogFiles)
            .ToArray();
        // If nothing is recent, the single newest log is still sent rather than an empty archive.
        if (selected.Length == 0 && available.Length > 0) selected = [available[0]];

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(archivePath))!);
        await using var output = new FileStream(archivePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
        // leaveOpen lets the output stream's own using close it; zip is declared later, so it is
        // disposed first and finishes the archive before output closes.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        var remainingBudget = MaximumArchiveSourceBytes;
        var copied = 0;
        foreach (var file in selected)
        {
            if (remainingBudget <= 0) break;
            try
            {
                await using var source = new FileStream(
                    file.FullName,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    64 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                var bytesToCopy = Math.Min(source.Length, remainingBudget);
                // Oversized files keep their end. Example: 15 MiB and 8 MiB logs copy 15 MiB, then
                // only the last 5 MiB of the second as ".tail.log".
                if (source.Length > bytesToCopy) source.Seek(-bytesToCopy, SeekOrigin.End);
                var extension = source.Length > bytesToCopy ? ".tail.log" : ".log";
                var entry = zip.CreateEntry("screenagent/" + SafeFileName(Path.GetFileNameWithoutExtension(file.Name)) + extension, CompressionLevel.Optimal);
                await using var destination = entry.Open();
                await CopyBytesAsync(source, destination, bytesToCopy, cancellationToken);
                remainingBudget -= bytesToCopy;
                copied++;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // "unavailable" means logs existed but none could be read; "missing" means none were
        // found.
        var status = copied > 0 ? "collected" : available.Length > 0 ? "unavailable" : "missing";
        return new BelvotoLogCollectionResult(archivePath, status, copied);
    }

    private static async Task CopyBytesAsync(Stream source, Stream destination, long count, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        var remaining = count;
        while (remaining > 0)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), cancellationToken);
            // Stops early if the file shrank after its length was read, so fewer than count bytes
            // may be written.
            if (read == 0) break;
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            remaining -= read;
        }
    }

    private static string SafeFileName(string value)
    {
        var safe = new string(value.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '-').ToArray());
        // Characters other than letters, digits, '-' and '_' become '-'; an empty name, such as
        // from a file named ".log", falls back to "ScreenAgent".
        return string.IsNullOrWhiteSpace(safe) ? "ScreenAgent" : safe;
    }

    private static string GetClientVersion() =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { }
    }
}
