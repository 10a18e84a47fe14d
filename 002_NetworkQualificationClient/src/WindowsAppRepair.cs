/*
 * Repairs the Windows App package in two elevated PowerShell phases. The remove phase deregisters
 * and deprovisions the package and records the boot time in a per-user registry key. After a
 * restart, the install phase downloads the package, checks its manifest identity, provisions and
 * registers it, then clears that state. The C# side builds the script with the phase and its
 * inputs prefixed, starts it hidden behind an administrator prompt, and polls a log file for
 * progress. ReinstallPending, HasRestarted and TakeAutoResume read the same registry values the
 * script writes, so install only succeeds after a remove and a reboot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace NetworkQualification.Client;

/// <summary>
/// Repairs the Microsoft Windows App package by removing it everywhere, requiring a reviewed
/// restart, then provisioning and registering the official signed package.
/// </summary>
public static class WindowsAppRepair
{
    public const string DocumentationUrl = "https://learn.microsoft.com/en-us/windows-app/whats-new";
    /// <summary>
    /// The script's $state points at this same HKCU path, so values the elevated script writes are
    /// visible here only when it runs as the same user, which the script's SID check enforces.
    /// </summary>
    private const string StateKey = @"Software\Dalvobex\WindowsAppRepair";
    /// <summary>
    /// The remove phase writes state only after confirming no registration or provisioning is left.
    /// The install phase refuses to run without RemovedAtBoot or on the same boot. It downloads
    /// over HTTPS only with the system curl and parses the manifest with DTDs prohibited. Name,
    /// architecture and publisher must match before provisioning. Success then requires both a
    /// provisioned entry and an Ok current-user registration at or above the manifest version.
    /// Cleanup deletes the work folder only if it sits under the temp path, matches the generated
    /// name pattern and is not a reparse point.
    /// </summary>
    private const string Script = """
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$work = $null
function Report([string]$text) {
    Write-Host $text
    Add-Content -LiteralPath $logPath -Value $text
}
try {
    if ([Security.Principal.WindowsIdentity]::GetCurrent().User.Value -ne $expectedSid) {
        throw 'Approve elevation using the same Windows account that opened Support Tools. A different administrator account would repair the wrong profile.'
    }
    $name = 'MicrosoftCorporationII.Windows365'
    $family = 'MicrosoftCorporationII.Windows365_8wekyb3d8bbwe'
    $state = 'HKCU:\Software\Dalvobex\WindowsAppRepair'
    $boot = (Get-CimInstance Win32_OperatingSystem).LastBootUpTime.ToUniversalTime().ToString('o')
    if (-not $install) {
        Report 'Removing Windows App registrations for all users and its provisioned package.'
        Get-AppxPackage -AllUsers -Name $name | Where-Object PackageFamilyName -eq $family | ForEach-Object {
            Remove-AppxPackage -Package $_.PackageFullName -AllUsers
        }
        Get-AppxProvisionedPackage -Online | Where-Object DisplayName -eq $name | ForEach-Object {
            Remove-AppxProvisionedPackage -Online -PackageName $_.PackageName | Out-Null
        }
        if (@(Get-AppxPackage -AllUsers -Name $name | Where-Object PackageFamilyName -eq $family).Count -gt 0 -or
            @(Get-AppxProvisionedPackage -Online | Where-Object DisplayName -eq $name).Count -gt 0) {
            throw 'Windows App is still registered or provisioned. Close remote sessions and review the removal error before retrying.'
        }
        New-Item -Path $state -Force | Out-Null
        New-ItemProperty -Path $state -Name RemovedAtBoot -Value $boot -PropertyType String -Force | Out-Null
        New-ItemProperty -Path $state -Name AutoResume -Value 1 -PropertyType DWord -Force | Out-Null
        Report 'Windows App was removed. Restart Windows to continue.'
    } else {
        $previousBoot = (Get-ItemProperty -Path $state -Name RemovedAtBoot -ErrorAction SilentlyContinue).RemovedAtBoot
        if (-not $previousBoot) { throw 'Run Remove and restart first.' }
        if ($previousBoot -eq $boot) { throw 'Restart Windows before finishing the reinstall.' }
        $work = Join-Path ([IO.Path]::GetTempPath()) ('Dalvobex-WindowsApp-' + [Guid]::NewGuid().ToString('N'))
        New-Item -ItemType Directory -Path $work | Out-Null
        $package = Join-Path $work 'WindowsApp-x64.msix'
        Report 'Downloading Windows App. This may take a few minutes.'
        $curl = Join-Path $env:SystemRoot 'System32\curl.exe'
        if (-not (Test-Path -LiteralPath $curl)) { throw 'Windows curl.exe is unavailable. Contact support for a manual package download.' }
        & $curl --fail --location --proto '=https' --proto-redir '=https' --connect-timeout 20 --max-time 600 --retry 2 --output $package 'https://go.microsoft.com/fwlink/?linkid=2262633'
        if ($LASTEXITCODE -ne 0) { throw "Microsoft package download failed (curl exit $LASTEXITCODE). Check the internet connection and retry Finish reinstall." }
        Add-Type -AssemblyName System.IO.Compression.FileSystem
        $archive = [IO.Compression.ZipFile]::OpenRead($package)
        try {
            $entry = $archive.GetEntry('AppxManifest.xml')
            if (-not $entry) { throw 'The download is not an MSIX package.' }
            $reader = New-Object IO.StreamReader($entry.Open())
            try {
                $settings = New-Object Xml.XmlReaderSettings
                $settings.DtdProcessing = [Xml.DtdProcessing]::Prohibit
                $xmlReader = [Xml.XmlReader]::Create($reader, $settings)
                try { $manifest = New-Object Xml.XmlDocument; $manifest.Load($xmlReader) }
                finally { $xmlReader.Dispose() }
            } finally { $reader.Dispose() }
            $identity = $manifest.DocumentElement.SelectSingleNode('*[local-name()="Identity"]')
            if ($identity.GetAttribute('Name') -ne $name -or $identity.GetAttribute('ProcessorArchitecture') -ne 'x64' -or
                $identity.GetAttribute('Publisher') -ne 'CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US') {
                throw 'The downloaded package is not the expected Microsoft Windows App x64 package.'
            }
            $version = $identity.GetAttribute('Version')
        } finally { $archive.Dispose() }
        Report "Provisioning Windows App $version. Windows validates the package signature and dependencies."
        Add-AppxProvisionedPackage -Online -PackagePath $package -SkipLicense | Out-Null
        Report 'Registering Windows App for the current Windows account.'
        Add-AppxPackage -Path $package
        $provisioned = @(Get-AppxProvisionedPackage -Online | Where-Object DisplayName -eq $name)
        $registered = @(Get-AppxPackage -Name $name | Where-Object {
            $_.PackageFamilyName -eq $family -and $_.Status -eq 'Ok' -and [version]$_.Version -ge [version]$version
        })
        if ($provisioned.Count -eq 0 -or $registered.Count -eq 0) {
            throw 'Provisioning or current-user registration could not be verified.'
        }
        Remove-ItemProperty -Path $state -Name RemovedAtBoot
        Remove-ItemProperty -Path $state -Name AutoResume -ErrorAction SilentlyContinue
        Report "Windows App $version is provisioned and registered. Open Windows App and sign in again."
    }
    exit 0
} catch {
    Report ('Repair failed: ' + $_.Exception.Message)
    exit 1
} finally {
    if ($work -and (Test-Path -LiteralPath $work)) {
        $target = [IO.Path]::GetFullPath($work)
        $root = [IO.Path]::GetFullPath([IO.Path]::GetTempPath()).TrimEnd('\') + '\'
        if ($target.StartsWith($root, [StringComparison]::OrdinalIgnoreCase) -and
            [IO.Path]::GetFileName($target) -match '^Dalvobex-WindowsApp-[a-f0-9]{32}$' -and
            -not ((Get-Item -LiteralPath $target).Attributes -band [IO.FileAttributes]::ReparsePoint)) {
            Remove-Item -LiteralPath (Join-Path $target 'WindowsApp-x64.msix') -Force -ErrorAction SilentlyContinue
            Remove-Item -LiteralPath $target -ErrorAction SilentlyContinue
        }
    }
}
""";

    public static bool ReinstallPending
    {
        get
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StateKey);
            // The value is only present between a successful remove and a verified install, so its
            // presence alone marks a pending reinstall.
            return key?.GetValue("RemovedAtBoot") is string;
        }
    }

    internal static bool HasRestarted()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StateKey);
        // An absent key or value, or one that is not a string, yields false without consulting the
        // boot identity.
        return key?.GetValue("RemovedAtBoot") is string previousBoot &&
            BootChanged(previousBoot, RepairRestart.BootIdentity());
    }

    /// <summary>
    /// The stored value is the round-trip "o" UTC text the script wrote, while the current boot
    /// arrives as DMTF text. Both are compared in UTC. An unparsable stored value returns false, so
    /// a corrupt entry never counts as a restart.
    /// </summary>
    internal static bool BootChanged(string previousBoot, string currentDmtf) =>
        DateTimeOffset.TryParseExact(previousBoot, "o", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var previous) &&
            previous.UtcDateTime != System.Management.ManagementDateTimeConverter.ToDateTime(currentDmtf).ToUniversalTime();

    internal static bool TakeAutoResume()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StateKey, writable: true);
        // AutoResume is written as a DWord, which the registry API returns as an int. A missing
        // key gives null, which fails the test before DeleteValue is reached.
        if (key?.GetValue("AutoResume") as int? != 1 || !HasRestarted()) return false;
        // Deleting the flag makes this a one-shot: after a restart the first call returns true and
        // later calls return false.
        key.DeleteValue("AutoResume", throwOnMissingValue: false);
        return true;
    }

    public static async Task<WindowsAppRepairResult> RunAsync(bool install, IProgress<string>? progress = null)
    {
        // The script downloads and verifies only an x64 package, so other architectures stop here
        // before anything is elevated.
        if (System.Runtime.InteropServices.RuntimeInformation.OSArchitecture !=
            System.Runtime.InteropServices.Architecture.X64)
            return new WindowsAppRepairResult(false, "This repair currently supports x64 Windows only.");

        // A fresh GUID folder per run keeps each run's log separate, and it sits in the caller's
        // profile so the unelevated process can read it.
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalvobex", "WindowsAppRepair", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string logPath = Path.Combine(directory, "repair.log");
        // The SID is taken in the unelevated process so the elevated script can reject approval by
        // a different account.
        string sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException(
            "The current Windows account could not be identified.");
        string script = BuildScript(install, logPath, sid);
        // UseShellExecute must be true for the runas verb to raise the administrator prompt.
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "WindowsPowerShell", "v1.0", "powershell.exe"))
        { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-EncodedCommand");
        // EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line quoting.
        startInfo.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));

        try
        {
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Windows could not start the repair.");
            var exit = process.WaitForExitAsync();
            string last = "";
            // Polling wakes every 350 ms or as soon as the process exits. It reports the whole log
            // text only when it differs from the last report.
            while (!exit.IsCompleted)
            {
                try
                {
                    string text = File.Exists(logPath) ? await File.ReadAllTextAsync(logPath) : "";
                    if (text.Length > 0 && text != last) { progress?.Report(text); last = text; }
                }
                catch (IOException) { }
                await Task.WhenAny(exit, Task.Delay(350));
            }
            await exit;
            // The final read happens after exit so the last lines, including any failure message,
            // are included.
            string detail = File.Exists(logPath) ? await File.ReadAllTextAsync(logPath)
                : "No repair log was returned.";
            // Success rests only on the script's exit code, which the script sets to 0 or 1.
            return new WindowsAppRepairResult(process.ExitCode == 0, detail + "\n\nLog: " + logPath);
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Only this native error code is treated as a declined prompt; other start failures
            // propagate to the caller.
            return new WindowsAppRepairResult(false, "Administrator approval was cancelled. No repair was started.");
        }
    }

    /// <summary>
    /// Produces a PowerShell single-quoted literal by doubling embedded quotes; for example a'b
    /// becomes 'a''b'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Prepends the variables the script body reads. With install true the third line becomes
    /// $install = $true, selecting the install branch.
    /// </summary>
    internal static string BuildScript(bool install, string logPath, string sid) =>
        " $logPath = " + Quote(logPath) + "\n" +
        "$expectedSid = " + Quote(sid) + "\n" +
        " $install = $" + (install ? "true" : "false") + "\n" +
        Script;
}
