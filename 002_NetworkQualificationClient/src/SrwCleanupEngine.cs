using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public static partial class SrwCleanupEngine
{
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static async Task<SupportCleanupReport> RunAsync(
        string consentVersion,
        DateTimeOffset consentAcceptedAt,
        string consentText,
        CancellationToken cancellationToken)
    {
        if (!IsAdministrator())
        {
            throw new InvalidOperationException("SRW cleanup must run with administrator privileges.");
        }

        var startedAt = DateTimeOffset.UtcNow;
        var before = await SrwInventoryScanner.ScanAsync(cancellationToken);
        var actions = new List<SupportCleanupAction>();

        // Processes are stopped first so uninstallers and folder deletes do not hit files that are
        // in use.
        foreach (var process in before.Processes)
        {
            try
            {
                // A process that exited since the scan throws ArgumentException and is recorded as
                // Failed, not as an abort of the run.
                using var running = Process.GetProcessById(process.Id);
                running.Kill(entireProcessTree: true);
                await running.WaitForExitAsync(cancellationToken);
                actions.Add(Completed("Process", $"{process.Name} ({process.Id})", "Stopped"));
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
            {
                actions.Add(Failed("Process", $"{process.Name} ({process.Id})", exception.Message));
            }
        }

        foreach (var application in before.Applications)
        {
            actions.Add(await UninstallApplicationAsync(application, cancellationToken));
        }

        foreach (var path in before.Folders)
        {
            // Folders are checked again against the allowlist at deletion time rather than relying
            // on the scan result alone.
            if (!SrwInventoryScanner.IsAllowedCleanupFolder(path))
            {
                actions.Add(new SupportCleanupAction("Folder", path, "Skipped",
                    "The folder did not pass the cleanup allowlist."));
                continue;
            }

            try
            {
                Directory.Delete(path, recursive: true);
                actions.Add(Completed("Folder", path, "Deleted"));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                actions.Add(Failed("Folder", path, exception.Message));
            }
        }

        const string registryPath = @"SOFTWARE\ThinScale";
        // Both registry views are processed because 32-bit installers write under the redirected
        // WOW6432Node branch.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            var target = $@"HKLM\SOFTWARE\ThinScale ({view})";
            try
            {
                using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var registryKey = localMachine.OpenSubKey(registryPath);
                if (registryKey is null)
                {
                    actions.Add(new SupportCleanupAction("Registry", target, "Not found", null));
                    continue;
                }

                // OpenSubKey above separates "Not found" from a real deletion;
                // throwOnMissingSubKey false covers the key disappearing in between.
                localMachine.DeleteSubKeyTree(registryPath, throwOnMissingSubKey: false);
                actions.Add(Completed("Registry", target, "Deleted"));
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
            {
                actions.Add(Failed("Registry", target, exception.Message));
            }
        }

        foreach (var account in before.LocalAccounts)
        {
            // Only accounts whose name is belvoto followed by digits are removed, and never the
            // account running this tool.
            if (!Regex.IsMatch(account.Name, @"^belvoto\d*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
                string.Equals(account.Name, Environment.UserName, StringComparison.OrdinalIgnoreCase))
            {
                actions.Add(new SupportCleanupAction("Account", account.Name, "Skipped",
                    "The account did not pass the cleanup allowlist."));
                continue;
            }

            var delete = await RunProcessAsync("net.exe", ["user", account.Name, "/delete"], TimeSpan.FromMinutes(1), cancellationToken);
            actions.Add(delete.ExitCode == 0
                ? Completed("Account", account.Name, "Deleted")
                : Failed("Account", account.Name, delete.Detail));

            // A profile is removed only when the scan recorded a SID, and its removal is attempted
            // even if the account deletion failed.
            if (!string.IsNullOrWhiteSpace(account.Sid))
            {
                var profile = await DeleteProfileAsync(account.Sid, cancellationToken);
                actions.Add(profile.ExitCode == 0
                    ? Completed("Profile", account.ProfilePath ?? account.Sid, "Deleted")
                    : Failed("Profile", account.ProfilePath ?? account.Sid, profile.Detail));
            }
        }

        // The second scan lets the report show what remains after cleanup.
        var after = await SrwInventoryScanner.ScanAsync(cancellationToken);
        return new SupportCleanupReport(
            startedAt,
            DateTimeOffset.UtcNow,
            Environment.MachineName,
            Environment.UserName,
            before,
            after,
            actions,
            actions.Any(action => action.Outcome == "Completed"),
            consentVersion,
            consentAcceptedAt,
            consentText);
    }

    public static async Task<string> CreateReportArchiveAsync(SupportCleanupReport report, CancellationToken cancellationToken)
    {
        // A fresh GUID folder per archive keeps repeated runs from overwriting each other's
        // reports.
        var directory = Path.Combine(Path.GetTempPath(), "Dalvobex", "Support", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var archivePath = Path.Combine(directory, "dalvobex-srw-cleanup-report.zip");

        await using var output = File.Create(archivePath);
        // Disposal order matters: the entry stream, then the archive, then the file are closed in
        // reverse order, which writes the zip's central directory before the file is closed.
        using var archive = new ZipArchive(output, ZipArchiveMode.Create);
        var entry = archive.CreateEntry("cleanup-report.json", CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, report, new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true
        }, cancellationToken);
        return archivePath;
    }

    private static async Task<SupportCleanupAction> UninstallApplicationAsync(
        SupportInstalledApplication application,
        CancellationToken cancellationToken)
    {
        ProcessResult result;
        if (!string.IsNullOrWhiteSpace(application.ProductCode))
        {
            result = await RunProcessAsync(
                "msiexec.exe",
                ["/x", application.ProductCode, "/qn", "/norestart"],
                TimeSpan.FromMinutes(10),
                cancellationToken);
        }
        else if (!string.IsNullOrWhiteSpace(application.QuietUninstallString))
        {
            var parsed = ParseApprovedUninstaller(application.QuietUninstallString);
            if (parsed is null)
            {
                return new SupportCleanupAction("Application", application.DisplayName, "Manual action required",
                    "The registered quiet uninstaller was outside the approved Windows and Program Files locations.");
            }

            result = await RunProcessAsync(parsed.Value.Executable, parsed.Value.Arguments, TimeSpan.FromMinutes(10), cancellationToken);
        }
        else
        {
            return new SupportCleanupAction("Application", application.DisplayName, "Manual action required",
                "No MSI product code or registered quiet uninstall command was available.");
        }

        // 1605 and 1614 are accepted alongside 0 so a product that is already gone or already
        // uninstalled still counts as Completed instead of Failed; 3010 is a removal that only
        // waits for the restart that /norestart held back.
        var accepted = result.ExitCode is 0 or 1605 or 1614 or 3010;
        return accepted
            ? Completed("Application", application.DisplayName, $"Uninstaller exit code {result.ExitCode}")
            : Failed("Application", application.DisplayName, result.Detail);
    }

    private static (string Executable, IReadOnlyList<string> Arguments)? ParseApprovedUninstaller(string commandLine)
    {
        // Environment variables are expanded before matching so %ProgramFiles%-style commands
        // resolve to real paths that the location check can test.
        var match = UninstallerCommandRegex().Match(Environment.ExpandEnvironmentVariables(commandLine.Trim()));
        if (!match.Success)
        {
            return null;
        }

        // GetFullPath normalises segments such as ".." before the location check, so the path that
        // gets checked is the path that gets run.
        var executable = Path.GetFullPath(match.Groups["executable"].Value);
        if (!File.Exists(executable) || !IsApprovedExecutablePath(executable))
        {
            return null;
        }

        return (executable, SplitCommandLine(match.Groups["arguments"].Value));
    }

    /// <summary>
    /// Both conditions must hold: the file sits under Program Files, Program Files (x86) or
    /// Windows, and either its name passes the scanner's product-name check or it is msiexec.exe.
    /// Empty special-folder results are dropped so an empty root cannot match everything.
    /// </summary>
    private static bool IsApprovedExecutablePath(string executable) =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows)
        }.Where(root => !string.IsNullOrWhiteSpace(root)).Any(root => IsWithin(executable, root)) &&
        (SrwInventoryScanner.IsSrwName(executable) ||
        string.Equals(Path.GetFileName(executable), "msiexec.exe", StringComparison.OrdinalIgnoreCase));

    private static bool IsWithin(string path, string root)
    {
        var relativePath = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return relativePath is not ".." &&
               !relativePath.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) &&
               !Path.IsPathRooted(relativePath);
    }

    private static IReadOnlyList<string> SplitCommandLine(string arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return [];
        }

        return CommandLineArgumentRegex().Matches(arguments)
            .Select(match => match.Groups["quoted"].Success ? match.Groups["quoted"].Value : match.Groups["plain"].Value)
            .ToArray();
    }

    private static async Task<ProcessResult> DeleteProfileAsync(string sid, CancellationToken cancellationToken)
    {
        // Only the shape of a domain or local account SID is accepted, which keeps arbitrary text
        // out of the PowerShell filter below.
        if (!Regex.IsMatch(sid, @"^S-1-5-21-(\d+-){2}\d+-\d+$"))
        {
            return new ProcessResult(-1, "The profile SID was not recognized.");
        }
        // Single quotes are doubled as WQL quoting requires, so the SID cannot end the filter
        // string early.
        var escapedSid = sid.Replace("'", "''", StringComparison.Ordinal);

        return await RunProcessAsync(
            "powershell.exe",
            ["-NoLogo", "-NoProfile", "-NonInteractive", "-Command",
                "Get-CimInstance Win32_UserProfile -Filter \"SID='" + escapedSid + "'\" -ErrorAction Stop | Remove-CimInstance -ErrorAction Stop"],
            TimeSpan.FromMinutes(2),
            cancellationToken);
    }

    internal static async Task<ProcessResult> RunProcessAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            // Start can return null, which is turned into InvalidOperationException so the catch
            // below reports it as a failed result.
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Could not start " + fileName + ".");
            // One linked token covers both the caller's cancellation and the per-process timeout.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);

            // Both streams are read concurrently before waiting for exit; if a redirected pipe
            // fills while nobody reads it, the child blocks and would hit the timeout.
            var standardOutput = process.StandardOutput.ReadToEndAsync(timeoutSource.Token);
            var standardError = process.StandardError.ReadToEndAsync(timeoutSource.Token);
            try
            {
                await process.WaitForExitAsync(timeoutSource.Token);
            }
            catch (OperationCanceledException)
            {
                // A child past its time limit or cancelled is stopped, not left running behind the
                // cleanup.
                process.Kill(entireProcessTree: true);
                throw;
            }

            // Standard error is preferred as the detail; standard output is used only when error
            // output is blank.
            var detail = (await standardError).Trim();
            if (string.IsNullOrWhiteSpace(detail))
            {
                detail = (await standardOutput).Trim();
            }

            return new ProcessResult(process.ExitCode,
                string.IsNullOrWhiteSpace(detail) ? $"Process exit code {process.ExitCode}." : detail);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new ProcessResult(-1, $"{fileName} did not finish within {timeout.TotalMinutes:F0} minutes.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            return new ProcessResult(-1, exception.Message);
        }
    }

    private static SupportCleanupAction Completed(string category, string target, string detail) =>
        new(category, target, "Completed", detail);

    private static SupportCleanupAction Failed(string category, string target, string detail) =>
        new(category, target, "Failed", detail);

    /// <summary>
    /// The executable is either a quoted path ending in .exe or the first unquoted token ending in
    /// .exe; everything after it is captured raw as arguments. A path with spaces only matches when
    /// quoted.
    /// </summary>
    [GeneratedRegex("^(?:\"(?<executable>[^\"]+\\.exe)\"|(?<executable>[^\\s]+\\.exe))(?<arguments>.*)$",
        RegexOptions.IgnoreCase)]
    private static partial Regex UninstallerCommandRegex();

    /// <summary>
    /// Quoted arguments lose their quotes and may contain spaces; an empty pair of quotes yields an
    /// empty argument. Escaped quotes inside an argument are not handled.
    /// </summary>
    [GeneratedRegex("\"(?<quoted>[^\"]*)\"|(?<plain>[^\\s]+)")]
    private static partial Regex CommandLineArgumentRegex();

    internal sealed record ProcessResult(int ExitCode, string Detail);
}
