using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

/// <summary>
/// Finds what the SRW (ThinScale Secure Remote Worker) and BELVOTO software left on this machine.
/// It only reads; SrwCleanupEngine removes what it lists, after checking each item again here.
/// </summary>
public static partial class SrwInventoryScanner
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string ThinScaleKey = @"SOFTWARE\ThinScale";

    /// <summary>One list of terms, matched anywhere in a name or path and without case.</summary>
    private static readonly string[] SrwTerms =
    [
        "thinscale", "secure remote worker", "secureremoteworker", "belvoto"
    ];

    public static Task<SupportInventory> ScanAsync(CancellationToken cancellationToken) =>
        Task.Run(() => new SupportInventory(
            DateTimeOffset.UtcNow,
            ReadApplications(),
            ReadLocalAccounts(),
            ReadServices(),
            ReadProcesses(),
            ReadScheduledTasks(),
            AllowedCleanupFolders().Where(Directory.Exists).Where(IsAllowedCleanupFolder).ToArray(),
            ReadRegistryKeys()), cancellationToken);

    public static bool IsSrwName(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        SrwTerms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True only for a folder on the fixed allowlist itself, after full-path normalisation: never a
    /// parent, a root, a path that climbs elsewhere with "..", or a reparse point.
    /// </summary>
    public static bool IsAllowedCleanupFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        try
        {
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
        if (!AllowedCleanupFolders().Contains(full, StringComparer.OrdinalIgnoreCase)) return false;
        try
        {
            // A junction or symbolic link could point the recursive delete somewhere else.
            return !Directory.Exists(full) || !new DirectoryInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The SRW and BELVOTO folders under Program Files, Program Files (x86) and ProgramData; an
    /// empty special folder is dropped so it cannot turn into a relative path.
    /// </summary>
    private static IReadOnlyList<string> AllowedCleanupFolders() =>
        new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData
        }
        .Select(Environment.GetFolderPath)
        .Where(root => !string.IsNullOrWhiteSpace(root))
        .SelectMany(root => new[] { "ThinScale", "BELVOTO" }.Select(name => Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(root, name)))))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    private static IReadOnlyList<SupportInstalledApplication> ReadApplications()
    {
        var applications = new List<SupportInstalledApplication>();
        // HKCU is shared by both views, so it is read once.
        foreach (var (hive, view) in new[]
                 {
                     (RegistryHive.LocalMachine, RegistryView.Registry64),
                     (RegistryHive.LocalMachine, RegistryView.Registry32),
                     (RegistryHive.CurrentUser, RegistryView.Default)
                 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(UninstallPath);
                foreach (var name in uninstall?.GetSubKeyNames() ?? [])
                {
                    using var entry = uninstall!.OpenSubKey(name);
                    var displayName = Text(entry, "DisplayName");
                    var publisher = Text(entry, "Publisher");
                    if (entry is null || displayName.Length == 0 || !(IsSrwName(displayName) || IsSrwName(publisher)))
                        continue;
                    // Windows Installer entries are keyed by their product code, which msiexec /x takes.
                    var productCode = entry.GetValue("WindowsInstaller") is 1 && Guid.TryParseExact(name, "B", out _) ? name : "";
                    applications.Add(new SupportInstalledApplication(
                        displayName,
                        Text(entry, "DisplayVersion"),
                        publisher,
                        productCode,
                        Text(entry, "QuietUninstallString"),
                        Text(entry, "UninstallString"),
                        entry.Name,
                        view.ToString()));
                }
            }
            catch (Exception exception) when (IsUnreadable(exception))
            {
                // An unreadable hive or view is skipped; the rest of the scan goes on.
            }
        }
        return applications;
    }

    private static IReadOnlyList<SupportLocalAccount> ReadLocalAccounts()
    {
        try
        {
            var profiles = new Dictionary<string, (string Path, bool Loaded)>(StringComparer.OrdinalIgnoreCase);
            using (var profileSearcher = new ManagementObjectSearcher("SELECT SID, LocalPath, Loaded FROM Win32_UserProfile"))
            using (var profileRows = profileSearcher.Get())
            {
                foreach (ManagementObject row in profileRows)
                    using (row)
                        if (row["SID"] is string sid)
                            profiles[sid] = (row["LocalPath"] as string ?? "", row["Loaded"] is true);
            }

            var accounts = new List<SupportLocalAccount>();
            using var searcher = new ManagementObjectSearcher("SELECT Name, SID FROM Win32_UserAccount WHERE LocalAccount = True");
            using var rows = searcher.Get();
            foreach (ManagementObject row in rows)
            {
                using (row)
                {
                    // The same name rule SrwCleanupEngine applies before deleting an account.
                    if (row["Name"] is not string name || !BelvotoAccountRegex().IsMatch(name)) continue;
                    var sid = row["SID"] as string ?? "";
                    var profile = profiles.GetValueOrDefault(sid);
                    accounts.Add(new SupportLocalAccount(name, sid, profile.Path ?? "", profile.Loaded));
                }
            }
            return accounts;
        }
        catch (Exception exception) when (IsUnreadable(exception))
        {
            return [];
        }
    }

    /// <summary>Services and drivers both live under the Services key; Type tells them apart.</summary>
    private static IReadOnlyList<SupportServiceItem> ReadServices()
    {
        var services = new List<SupportServiceItem>();
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            foreach (var name in root?.GetSubKeyNames() ?? [])
            {
                try
                {
                    using var service = root!.OpenSubKey(name);
                    var displayName = Text(service, "DisplayName");
                    var imagePath = Text(service, "ImagePath");
                    if (service?.GetValue("Type") is not int type ||
                        !(IsSrwName(name) || IsSrwName(displayName) || IsSrwName(imagePath)))
                        continue;
                    services.Add(new SupportServiceItem(name, displayName, imagePath, type));
                }
                catch (Exception exception) when (IsUnreadable(exception))
                {
                    // A service removed or locked while reading is skipped.
                }
            }
        }
        catch (Exception exception) when (IsUnreadable(exception))
        {
        }
        return services;
    }

    private static IReadOnlyList<SupportProcessItem> ReadProcesses()
    {
        var processes = new List<SupportProcessItem>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (IsSrwName(process.ProcessName)) processes.Add(new SupportProcessItem(process.Id, process.ProcessName));
                }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
                {
                    // The process exited or refused inspection while the list was read.
                }
            }
        }
        return processes;
    }

    /// <summary>Each file under System32\Tasks is one task, named by its path there.</summary>
    private static IReadOnlyList<string> ReadScheduledTasks()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks");
        try
        {
            return Directory.EnumerateFiles(root, "*", new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Select(path => @"\" + Path.GetRelativePath(root, path))
                .Where(IsSrwName)
                .ToArray();
        }
        catch (Exception exception) when (IsUnreadable(exception))
        {
            return [];
        }
    }

    /// <summary>Named as SrwCleanupEngine reports the key it deletes in each view.</summary>
    private static IReadOnlyList<string> ReadRegistryKeys()
    {
        var keys = new List<string>();
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = localMachine.OpenSubKey(ThinScaleKey);
                if (key is not null) keys.Add($@"HKLM\{ThinScaleKey} ({view})");
            }
            catch (Exception exception) when (IsUnreadable(exception))
            {
            }
        }
        return keys;
    }

    private static string Text(RegistryKey? key, string name) => key?.GetValue(name) as string ?? "";

    private static bool IsUnreadable(Exception exception) =>
        exception is UnauthorizedAccessException or System.Security.SecurityException or IOException or
            ManagementException or System.Runtime.InteropServices.COMException or PlatformNotSupportedException;

    [GeneratedRegex(@"^belvoto\d*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BelvotoAccountRegex();
}
