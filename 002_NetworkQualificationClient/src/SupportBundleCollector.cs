/*
 * Builds a support zip in a new temporary folder for each run. The zip holds a JSON system
 * snapshot, optional Application and System event logs exported with wevtutil, GCBA and
 * ScreenAgent files (with ScreenAgent configuration redacted) and recent BELVOTO logs, followed by
 * a manifest. CollectAsync runs these steps in order and keeps a running total of source bytes.
 * AddFileAsync and AddRedactedConfigurationAsync check that total against the limits before
 * writing an entry, and each returns the bytes it added, or 0. The outcome of each source is
 * appended to one shared item list, which goes into manifest.json last and is also returned.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

/// <summary>
/// What the support bundle gathers; null ProcessServiceChecks or DiskEncryption mean none was run
/// by the caller.
/// </summary>
public sealed record SupportCollectionOptions(
    bool IncludeEventLogs,
    bool IncludeGcba,
    bool IncludeScreenAgent,
    bool IncludeBelvotoLogs,
    bool IncludeSrwInventory,
    IReadOnlyList<SupportCheckResult>? ProcessServiceChecks,
    DiskEncryptionReport? DiskEncryption);

/// <summary>
/// Returned by CollectAsync; SizeBytes is the length of the finished zip on disk, and Inventory
/// stays null unless the SRW inventory was requested.
/// </summary>
public sealed record SupportBundleResult(
    string ArchivePath,
    long SizeBytes,
    SupportInventory? Inventory,
    IReadOnlyList<SupportCollectionItem> Items);

/// <summary>
/// Status takes the values "Collected", "Collected and redacted", "Skipped", "Not found" or
/// "Unavailable"; ArchivePath, LastModified and Sha256 are null whenever nothing was written to the
/// zip, and SizeBytes is then 0.
/// </summary>
public sealed record SupportCollectionItem(
    string Category,
    string Source,
    string? ArchivePath,
    string Status,
    long SizeBytes,
    DateTimeOffset? LastModified,
    string? Sha256,
    string? Detail);

public static partial class SupportBundleCollector
{
    /// <summary>
    /// 40 MB is 41,943,040 bytes; larger files are skipped whole, not truncated, and redacted
    /// configuration files use their own 5 MB limit instead.
    /// </summary>
    private const long MaximumFileBytes = 40L * 1024L * 1024L;
    /// <summary>
    /// Caps the sum of uncompressed bytes from collected files only (120 MB); JSON entries written
    /// by AddJsonAsync are not counted.
    /// </summary>
    private const long MaximumBundleSourceBytes = 120L * 1024L * 1024L;

    /// <summary>
    /// The archive must be disposed before the flush and the length read, because ZipArchive writes
    /// its central directory on dispose; reading the size inside the using block would report an
    /// incomplete file.
    /// </summary>
    public static async Task<SupportBundleResult> CollectAsync(
        SupportCollectionOptions options,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder;
        // exported .evtx files are written here as well.
        var workingDirectory = Path.Combine(
            Path.GetTempPath(),
            "Dalvobex",
            "Support",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workingDirectory);
        var archivePath = Path.Combine(workingDirectory, "dalvobex-support-bundle.zip");
        var items = new List<SupportCollectionItem>();
        var sourceBytes = 0L;
        SupportInventory? inventory = null;

        // CreateNew throws if the zip already exists, which cannot happen in the freshly created
        // folder.
        await using var archiveStream = new FileStream(
            archivePath,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            65536,
            options: FileOptions.Asynchronous);
        // leaveOpen keeps archiveStream usable after the archive is disposed, so the flush and the
        // length read below still work.
        using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            progress?.Report("Collecting system and hardware information");
            // A disk encryption report supplied by the caller is reused; otherwise one is captured
            // now.
            var diskEncryption = options.DiskEncryption ?? await BitLockerInspector.CaptureAsync(cancellationToken);
            if (options.IncludeSrwInventory) inventory = await SrwInventoryScanner.ScanAsync(cancellationToken);

            var system = new
            {
                GeneratedUtc = DateTimeOffset.UtcNow,
                MachineName = Environment.MachineName,
                UserName = Environment.UserName,
                Hardware = HardwareInspector.Capture(),
                Network = EnvironmentInspector.Capture(),
                DiskEncryption = diskEncryption,
                ProcessServiceChecks = options.ProcessServiceChecks ?? [],
                SrwInventory = inventory
            };
            await AddJsonAsync(archive, "system/system-report.json", system, cancellationToken);
            // Null or empty check lists produce no separate file, but the system report above
            // still embeds them, with an empty array standing in for null.
            if (options.ProcessServiceChecks is { Count: > 0 })
                await AddJsonAsync(archive, "system/process-service-checks.json", options.ProcessServiceChecks, cancellationToken);
            // The system entry is recorded with size 0 and no hash because JSON entries are not
            // counted against the byte limits.
            items.Add(new("System", "Hardware, Windows, and network snapshot",
                "system/system-report.json", "Collected", 0,
                DateTimeOffset.UtcNow, null, null));

            if (options.IncludeEventLogs)
            {
                foreach (var channel in new[] { "Application", "System" })
                {
                    progress?.Report($"Exporting {channel} event log");
                    var exported = Path.Combine(workingDirectory, $"{channel}.evtx");
                    // A failed export returns its error text as detail; if wevtutil produced no
                    // file, AddFileAsync records "Not found" carrying that text.
                    var detail = await ExportEventLogAsync(channel, exported, cancellationToken);
                    // The current total is passed in so the callee can check the limit first. For
                    // example, with 100 MB collected, a 30 MB file gives 130 MB > 120 MB, so it is
                    // skipped and 0 is added.
                    sourceBytes += await AddFileAsync(
                        archive,
                        "Event log",
                        exported,
                        $"event-logs/{channel}.evtx",
                        items,
                        sourceBytes,
                        detail,
                        cancellationToken);
                }
            }

            if (options.IncludeGcba)
            {
                progress?.Report("Collecting GCBA logs");
                // A fixed install path; if the file is absent, the result is a "Not found" item
                // rather than an error.
                const string gcbaLog = @"C:\Program Files (x86)\Genesys\GenesysCloudBackgroundAssistant\logs\background-assistant.log";
                sourceBytes += await AddFileAsync(
                    archive,
                    "GCBA",
                    gcbaLog,
                    "gcba/background-assistant.log",
                    items,
                    sourceBytes,
                    null,
                    cancellationToken);
            }

            if (options.IncludeScreenAgent)
            {
                progress?.Report("Collecting ScreenAgent files");
                var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // The two configuration files go through redaction, while the log is copied byte
                // for byte.
                var screenAgentFiles = new[]
                {
                    (Source: ScreenAgentScanner.IniPath, Archive: "screenagent/configFile.ini", Redact: true),
                    (Source: ScreenAgentScanner.JsonPath, Archive: "screenagent/config.json", Redact: true),
                    (Source: Path.Combine(roaming, "ScreenAgent", "logs", "ScreenAgent.log"), Archive: "screenagent/ScreenAgent.log", Redact: false)
                };
                foreach (var file in screenAgentFiles)
                {
                    sourceBytes += file.Redact
                        ? await AddRedactedConfigurationAsync(archive, file.Source, file.Archive, items, sourceBytes, cancellationToken)
                        : await AddFileAsync(archive, "ScreenAgent", file.Source, file.Archive, items, sourceBytes, null, cancellationToken);
                }
            }

            if (options.IncludeBelvotoLogs)
            {
                progress?.Report("Collecting recent BELVOTO logs");
                const string belvotoLogs = @"C:\ProgramData\BELVOTO\Logs";
                var recentFiles = Array.Empty<string>();
                try
                {
                    if (Directory.Exists(belvotoLogs))
                    {
                        // Files are sorted newest first so that files[0] is the newest one for the
                        // fallback below.
                        var files = Directory.EnumerateFiles(belvotoLogs, "*", SearchOption.AllDirectories)
                            .Select(path => new FileInfo(path))
                            .OrderByDescending(file => file.LastWriteTimeUtc)
                            .ToArray();
                        // The seven-day window is measured from the current UTC time, checked
                        // against each file's last write time.
                        recentFiles = files
                            .Where(file => file.LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-7))
                            .Select(file => file.FullName)
                            .ToArray();
                        // If nothing was written in the last 7 days, the single newest file is
                        // still collected, so support always gets at least one BELVOTO log when any
                        // exists.
                        if (recentFiles.Length == 0 && files.Length > 0)
                            recentFiles = [files[0].FullName];
                    }
                }
                catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
                {
                    // An access or IO failure during enumeration leaves recentFiles empty, so the
                    // loop below adds nothing.
                    items.Add(new("BELVOTO", belvotoLogs, null, "Unavailable", 0, null, null, exception.Message));
                }
                if (recentFiles.Length == 0)
                {
                    // An "Unavailable" item from the catch block already explains why the list is
                    // empty, so "Not found" is added only when no BELVOTO item exists yet.
                    if (!items.Any(item => item.Category == "BELVOTO"))
                        items.Add(new("BELVOTO", belvotoLogs, null, "Not found", 0, null, null, "No BELVOTO log files were found."));
                }
                // Each file is checked against the limits in turn, so the oldest recent files are
                // the first to be skipped once the bundle limit is reached.
                foreach (var source in recentFiles)
                {
                    // Subfolder structure under the BELVOTO log root is kept inside the zip, and zip
                    // entry names use forward slashes.
                    var relative = Path.GetRelativePath(belvotoLogs, source).Replace(Path.DirectorySeparatorChar, '/');
                    sourceBytes += await AddFileAsync(
                        archive,
                        "BELVOTO",
                        source,
                        $"belvoto/{relative}",
                        items,
                        sourceBytes,
                        null,
                        cancellationToken);
                }
            }

            // The manifest is built last so Items holds every outcome; the same list instance is
            // returned in the result.
            var manifest = new
            {
                Version = 1,
                CreatedUtc = DateTimeOffset.UtcNow,
                MachineName = Environment.MachineName,
                Collection = new
                {
                    EventLogChannels = options.IncludeEventLogs ? new[] { "Application", "System" } : Array.Empty<string>(),
                    EventLookbackHours = 24,
                    BelvotoFallbackRecentFiles = 7,
                    ProcessServiceCheckCount = options.ProcessServiceChecks?.Count ?? 0,
                    MaximumFileBytes,
                    MaximumBundleSourceBytes
                },
                Items = items
            };
            // Written inside the using block, because entries cannot be added once the archive is
            // disposed.
            await AddJsonAsync(archive, "manifest.json", manifest, cancellationToken);
        }
        // Runs after the archive is disposed, so the central directory reaches the file before its
        // length is read.
        await archiveStream.FlushAsync(cancellationToken);

        return new(archivePath, new FileInfo(archivePath).Length, inventory, items);
    }

    /// <summary>
    /// Reads the whole file as text, masks sensitive values and stores the redacted UTF-8 bytes;
    /// the hash and size describe the redacted content, not the file on disk.
    /// </summary>
    private static async Task<long> AddRedactedConfigurationAsync(
        ZipArchive archive,
        string sourcePath,
        string archivePath,
        ICollection<SupportCollectionItem> items,
        long currentSourceBytes,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePath))
        {
            items.Add(Missing("ScreenAgent", sourcePath));
            return 0;
        }

        var info = new FileInfo(sourcePath);
        // 5 MB is 5,242,880 bytes, checked against the size on disk before the file is read into
        // memory.
        if (info.Length > 5L * 1024L * 1024L)
        {
            items.Add(Skipped("ScreenAgent", sourcePath, "Configuration exceeded the 5 MB redaction limit and was not included."));
            return 0;
        }
        var text = await File.ReadAllTextAsync(sourcePath, cancellationToken);
        // Group 1 (key and separator) is kept and the value is replaced. For example, "password":
        // "abc" becomes "password": "[REDACTED]", and token=xyz becomes token="[REDACTED]".
        var redacted = SensitiveValueRegex().Replace(text, "$1\"[REDACTED]\"");
        var content = Encoding.UTF8.GetBytes(redacted);
        // The limit uses the redacted byte count, which can differ from the size of the source
        // file.
        if (currentSourceBytes + content.Length > MaximumBundleSourceBytes)
        {
            items.Add(Skipped("ScreenAgent", sourcePath, "The bundle size limit was reached."));
            return 0;
        }

        // The entry is created only after every check passes, so a skipped source leaves no empty
        // entry in the zip.
        var entry = archive.CreateEntry(archivePath, CompressionLevel.Optimal);
        await using (var output = entry.Open())
            await output.WriteAsync(content, cancellationToken);
        items.Add(new(
            "ScreenAgent",
            sourcePath,
            archivePath,
            "Collected and redacted",
            content.Length,
            info.LastWriteTimeUtc,
            Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant(),
            "Values for password, token, secret, and API-key fields were redacted."));
        return content.Length;
    }

    /// <summary>
    /// Streams the source into a zip entry and feeds the same bytes to an incremental SHA-256, so
    /// the recorded hash matches exactly what was copied.
    /// </summary>
    private static async Task<long> AddFileAsync(
        ZipArchive archive,
        string category,
        string sourcePath,
        string archivePath,
        ICollection<SupportCollectionItem> items,
        long currentSourceBytes,
        string? detail,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePath))
        {
            items.Add(Missing(category, sourcePath, detail));
            return 0;
        }

        var info = new FileInfo(sourcePath);
        // The comparison is strict, so a file of exactly 40 MB is still accepted.
        if (info.Length > MaximumFileBytes)
        {
            items.Add(Skipped(category, sourcePath, $"The file exceeds the {MaximumFileBytes / 1024 / 1024} MB limit."));
            return 0;
        }
        // Checked for each file, so after one large file is skipped, later smaller files may still
        // fit.
        if (currentSourceBytes + info.Length > MaximumBundleSourceBytes)
        {
            items.Add(Skipped(category, sourcePath, "The bundle size limit was reached."));
            return 0;
        }

        var entry = archive.CreateEntry(archivePath, CompressionLevel.Optimal);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Sharing ReadWrite and Delete allows opening log files that another process still holds
        // open for writing.
        await using (var input = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            65536,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
        await using (var output = entry.Open())
        {
            var buffer = new byte[65536];
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken);
                if (read == 0) break;
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
        }

        // SizeBytes and the return value come from the length read before copying began.
        items.Add(new(
            category,
            sourcePath,
            archivePath,
            "Collected",
            info.Length,
            info.LastWriteTimeUtc,
            Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(),
            detail));
        return info.Length;
    }

    /// <summary>
    /// Runs wevtutil epl with an XPath query keeping events from the last 24 hours and overwriting
    /// any existing output; returns null on exit code 0, otherwise the trimmed stderr or a generic
    /// message.
    /// </summary>
    private static async Task<string?> ExportEventLogAsync(string channel, string destination, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("wevtutil.exe")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("epl");
        startInfo.ArgumentList.Add(channel);
        startInfo.ArgumentList.Add(destination);
        startInfo.ArgumentList.Add("/q:*[System[TimeCreated[timediff(@SystemTime) <= 86400000]]]");
        startInfo.ArgumentList.Add("/ow:true");
        // Process.Start can return null; that case throws, and the exception is not caught in
        // CollectAsync.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Could not start Windows Event Log export.");
        // Reading stderr starts before waiting, so a full error pipe cannot stall the child
        // process while it runs.
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled collection stops the export instead of leaving it running.
            process.Kill(entireProcessTree: true);
            throw;
        }
        var error = await errorTask;
        return process.ExitCode == 0 ? null : (string.IsNullOrWhiteSpace(error) ? "Event log export failed." : error.Trim());
    }

    /// <summary>
    /// Web defaults give camelCase property names; indentation keeps the support files readable.
    /// </summary>
    private static async Task AddJsonAsync(ZipArchive archive, string path, object value, CancellationToken cancellationToken)
    {
        var entry = archive.CreateEntry(path, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, value, new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true
        }, cancellationToken);
    }

    /// <summary>
    /// Shared shape for sources that do not exist: no archive path, size 0, no hash.
    /// </summary>
    private static SupportCollectionItem Missing(string category, string source, string? detail = null) =>
        new(category, source, null, "Not found", 0, null, null, detail);

    /// <summary>
    /// Shared shape for sources rejected by a size or bundle limit.
    /// </summary>
    private static SupportCollectionItem Skipped(string category, string source, string detail) =>
        new(category, source, null, "Skipped", 0, null, null, detail);

    /// <summary>
    /// The pattern is case-insensitive and multiline. It matches a key with or without quotes
    /// (password, token, secret, api key with optional _ or -) followed by : or =, then a
    /// double-quoted, single-quoted or unquoted value, where an unquoted value runs up to a comma
    /// or line end.
    /// </summary>
    [GeneratedRegex("(?im)([\"']?(?:password|token|secret|api[_-]?key)[\"']?\\s*[:=]\\s*)(\"[^\"]*\"|'[^']*'|[^,\\r\\n]+)")]
    private static partial Regex SensitiveValueRegex();
}
