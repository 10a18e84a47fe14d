/*
 * Carries a repair across a Windows restart. On the restart side, the user confirms, a per-user
 * RunOnce command is written that relaunches the current executable with a resume flag, and
 * shutdown.exe restarts the machine. On the startup side, the resume arguments are parsed and,
 * under a session-wide mutex, a pending checkpoint is claimed. BootIdentity returns the last boot
 * time string as an identity for the current boot, and IsCheckpointError lists the exception types
 * counted as checkpoint errors.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Windows;
using Microsoft.Win32;

namespace NetworkQualification.Client;

/// <summary>The repairs that span a Windows restart and can be resumed after it.</summary>
public enum RepairKind { WindowsApp, Nrtc }

internal static class RepairRestart
{
    /// <summary>
    /// Windows runs each value under this per-user key once at the next sign-in and then removes
    /// it.
    /// </summary>
    private const string RunOnce = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    /// <summary>
    /// A fixed value name means arming again overwrites the earlier entry, and cleanup can find the
    /// entry by name.
    /// </summary>
    private const string Entry = "DalvobexMissionControlRepair";
    private const string ResumeFlag = "--resume-repair";

    /// <summary>
    /// Only the exact two-argument forms match, e.g. ["--resume-repair", "nrtc"]. Extra, missing or
    /// differently cased arguments give null.
    /// </summary>
    internal static RepairKind? RequestedRepair(string[] args) =>
        args is [ResumeFlag, "windows-app"] ? RepairKind.WindowsApp :
        args is [ResumeFlag, "nrtc"] ? RepairKind.Nrtc :
        null;

    // The RunOnce string is bounded by the registry.
    internal static string? ResumeCommand(string path, RepairKind repair)
    {
        // Relative paths are rejected, as are paths with NUL, line breaks or quotes that would
        // break the quoted command, and non-.exe files. dotnet.exe is rejected because, when the
        // app runs through the dotnet host, relaunching that host with only the flag would not
        // start this app.
        if (string.IsNullOrWhiteSpace(path) ||
            !Path.IsPathFullyQualified(path) ||
            path.Any(c => c is '\0' or '\n' or '\r' or '"') ||
            !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Path.GetFileName(path), "dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For example, "C:\App\client.exe" with WindowsApp gives "\"C:\App\client.exe\"
        // --resume-repair windows-app". The quotes keep spaces in the path from splitting it.
        var command = $"\"{path}\" {ResumeFlag} {(repair == RepairKind.WindowsApp ? "windows-app" : "nrtc")}";
        // An over-long command returns null, so the caller leaves RunOnce unarmed, just as it does
        // for a rejected path.
        return command.Length <= 260 ? command : null;
    }

    internal static string BootIdentity()
    {
        using (var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
        using (var rows = searcher.Get())
        {
            foreach (ManagementObject row in rows)
            {
                using (row)
                {
                    // The raw WMI datetime string is returned unchanged, so it stays equal within
                    // one boot and differs after a restart.
                    if (row["LastBootUpTime"] is string boot) return boot;
                }
            }
        }
        // This is reached when no row has a string LastBootUpTime.
        throw new InvalidOperationException("Windows restart status could not be read.");
    }

    internal static bool IsCheckpointError(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or
            System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or
            ManagementException or System.Runtime.InteropServices.COMException or ArgumentException or InvalidOperationException;

    internal static (RepairKind? Repair, string? Email) TakePendingRepair(RepairKind? requested)
    {
        // Run-once may be delayed; this session-wide gate avoids two windows
        // both clearing (and then both resuming from) a checkpoint.
        using var gate = new Mutex(false, @"Local\Dalvobex.MissionControl.RepairResume");
        try
        {
            // WaitOne(0) does not block. If another instance in this session holds the gate, this
            // call reports nothing pending.
            if (!gate.WaitOne(0)) return (null, null);
        }
        catch (AbandonedMutexException)
        {
            // A previous instance exited while holding the gate; it is now owned here.
        }
        try
        {
            // The pattern binds before &&, so this reads (requested is null or WindowsApp) &&
            // TakeAutoResume(). When it succeeds, the NRTC checkpoint is not examined in this
            // call.
            if (requested is null or RepairKind.WindowsApp && WindowsAppRepair.TakeAutoResume())
            {
                return (RepairKind.WindowsApp, null);
            }
            if (requested is null or RepairKind.Nrtc)
            {
                var email = ScreenAgentRepairCheckpoint.TakeResumeEmail();
                if (email is not null) return (RepairKind.Nrtc, email);
            }
            return (null, null);
        }
        finally
        {
            // This is only reached after the gate was acquired, including the abandoned case, so
            // the release never runs on an unowned mutex.
            gate.ReleaseMutex();
        }
    }

    internal static async Task RestartAsync(Window owner, RepairKind repair)
    {
        // No is the default button, and any answer other than Yes returns before anything is
        // written or restarted.
        if (MessageBox.Show(owner, "Save your work. Restart Windows now? Mission Control will try to reopen and continue this repair when you sign back into this Windows account. Approve the administrator prompt when it appears.", "Restart and resume repair", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        var command = ResumeCommand(Environment.ProcessPath!, repair);
        var armed = false;
        try
        {
            if (command is not null)
            {
                using var run = Registry.CurrentUser.CreateSubKey(RunOnce);
                run?.SetValue(Entry, command, RegistryValueKind.String);
                // armed is true only once the key exists and SetValue returned. A caught registry
                // error leaves it false.
                armed = run is not null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        // The restart still proceeds without the RunOnce entry; the user is only told to reopen
        // the app manually.
        if (!armed)
        {
            MessageBox.Show(owner, "Windows could not schedule Mission Control to reopen. After signing in, open Mission Control normally to continue.", "Open Mission Control after restart", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        try
        {
            // Combining with the system directory runs the system shutdown.exe instead of
            // resolving the name through the search path. "/r /t 0" requests an immediate restart.
            using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "/r", "/t", "0" }
            }) ?? throw new InvalidOperationException("Could not start Windows restart.");
            await process.WaitForExitAsync();
            // A nonzero exit code means Windows refused the request, and it takes the same
            // recovery path as a failed launch.
            if (process.ExitCode != 0) throw new InvalidOperationException("Windows did not accept the restart request.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            if (armed)
            {
                try
                {
                    using var run = Registry.CurrentUser.OpenSubKey(RunOnce, true);
                    // The entry is deleted only if it still holds this exact command, so a value
                    // rewritten by another instance is left alone.
                    if (run?.GetValue(Entry) is string current && current == command) run.DeleteValue(Entry, false);
                }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
            }
            MessageBox.Show(owner, "Restart Windows from the Start menu, then open Mission Control to continue.", "Restart not started", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
