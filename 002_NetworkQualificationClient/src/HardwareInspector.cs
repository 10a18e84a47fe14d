using System.Management;
using System.Runtime.InteropServices;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

/// <summary>
/// Reads the hardware and Windows facts that support asks about. A value that cannot be read stays
/// "Unknown" or 0 rather than being guessed.
/// </summary>
public static class HardwareInspector
{
    private const double BytesPerGb = 1024d * 1024 * 1024;

    public static HardwareSnapshot Capture()
    {
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive") is { Length: > 0 } drive
            ? drive
            : Path.GetPathRoot(Environment.SystemDirectory) ?? "Unknown";
        var (driveFree, driveTotal) = ReadDrive(systemDrive);
        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        var memoryRead = GlobalMemoryStatusEx(ref memory);
        return new HardwareSnapshot(
            ReadWmi("SELECT Caption FROM Win32_OperatingSystem", "Caption") ?? "Unknown",
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.OSArchitecture.ToString(),
            ReadWmi("SELECT Name FROM Win32_Processor", "Name") ?? "Unknown",
            Environment.ProcessorCount,
            // The firmware reports installed memory in KB; the usable total excludes what hardware
            // reserves.
            GetPhysicallyInstalledSystemMemory(out var installedKb) ? installedKb * 1024d / BytesPerGb : 0,
            memoryRead ? memory.TotalPhysical / BytesPerGb : 0,
            memoryRead ? memory.AvailablePhysical / BytesPerGb : 0,
            GetSystemMetrics(MonitorCountMetric),
            systemDrive,
            driveFree,
            driveTotal,
            Environment.MachineName,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            AudioDeviceInspector.Capture());
    }

    private static (double Free, double Total) ReadDrive(string systemDrive)
    {
        try
        {
            var drive = new DriveInfo(systemDrive);
            return (drive.AvailableFreeSpace / BytesPerGb, drive.TotalSize / BytesPerGb);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (0, 0);
        }
    }

    private static string? ReadWmi(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var rows = searcher.Get();
            foreach (ManagementObject row in rows)
                using (row)
                    if (row[property]?.ToString()?.Trim() is { Length: > 0 } value)
                        return value;
        }
        catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or COMException)
        {
        }
        return null;
    }

    private const int MonitorCountMetric = 80; // SM_CMONITORS

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalMemoryInKilobytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }
}
