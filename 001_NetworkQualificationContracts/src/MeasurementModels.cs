using System.Collections.Generic;

namespace NetworkQualification.Contracts;

/// <summary>
/// Sealed records give value equality over every property. Two snapshots built from the same
/// readings compare equal, as long as they share the same AudioDevices list instance.
/// </summary>
public sealed record HardwareSnapshot
{
    /// <summary>
    /// The last three parameters are optional and default to null. Consumers must treat a null
    /// DeviceName, WindowsProfile or AudioDevices as "not supplied", which is not the same as an
    /// empty value.
    /// </summary>
    public HardwareSnapshot(
        string OperatingSystem,
        string OperatingSystemVersion,
        string CpuArchitecture,
        string CpuModel,
        int LogicalProcessorCount,
        double InstalledPhysicalMemoryGb,
        double UsablePhysicalMemoryGb,
        double AvailablePhysicalMemoryGb,
        int MonitorCount,
        string SystemDrive,
        double SystemDriveFreeGb,
        double SystemDriveTotalGb,
        string? DeviceName = null,
        string? WindowsProfile = null,
        IReadOnlyList<AudioDeviceSnapshot>? AudioDevices = null)
    {
        this.OperatingSystem = OperatingSystem;
        this.OperatingSystemVersion = OperatingSystemVersion;
        this.CpuArchitecture = CpuArchitecture;
        this.CpuModel = CpuModel;
        this.LogicalProcessorCount = LogicalProcessorCount;
        this.InstalledPhysicalMemoryGb = InstalledPhysicalMemoryGb;
        this.UsablePhysicalMemoryGb = UsablePhysicalMemoryGb;
        this.AvailablePhysicalMemoryGb = AvailablePhysicalMemoryGb;
        this.MonitorCount = MonitorCount;
        this.SystemDrive = SystemDrive;
        this.SystemDriveFreeGb = SystemDriveFreeGb;
        this.SystemDriveTotalGb = SystemDriveTotalGb;
        this.DeviceName = DeviceName;
        this.WindowsProfile = WindowsProfile;
        this.AudioDevices = AudioDevices;
    }

    public string OperatingSystem { get; init; }
    public string OperatingSystemVersion { get; init; }
    public string CpuArchitecture { get; init; }
    public string CpuModel { get; init; }
    public int LogicalProcessorCount { get; init; }
    public double InstalledPhysicalMemoryGb { get; init; }
    public double UsablePhysicalMemoryGb { get; init; }
    public double AvailablePhysicalMemoryGb { get; init; }
    public int MonitorCount { get; init; }
    public string SystemDrive { get; init; }
    public double SystemDriveFreeGb { get; init; }
    public double SystemDriveTotalGb { get; init; }
    public string? DeviceName { get; init; }
    public string? WindowsProfile { get; init; }
    /// <summary>
    /// Null here means no audio list was supplied, while an empty list means no devices were
    /// reported. Record equality compares this list by reference, not by its contents.
    /// </summary>
    public IReadOnlyList<AudioDeviceSnapshot>? AudioDevices { get; init; }

    /// <summary>
    /// Deconstruct lists all fifteen values in constructor order, so positional patterns and tuple
    /// deconstruction keep working. Adding, removing or reordering a property means updating the
    /// constructor, this method and every caller together.
    /// </summary>
    public void Deconstruct(
        out string OperatingSystem,
        out string OperatingSystemVersion,
        out string CpuArchitecture,
        out string CpuModel,
        out int LogicalProcessorCount,
        out double InstalledPhysicalMemoryGb,
        out double UsablePhysicalMemoryGb,
        out double AvailablePhysicalMemoryGb,
        out int MonitorCount,
        out string SystemDrive,
        out double SystemDriveFreeGb,
        out double SystemDriveTotalGb,
        out string? DeviceName,
        out string? WindowsProfile,
        out IReadOnlyList<AudioDeviceSnapshot>? AudioDevices)
    {
        OperatingSystem = this.OperatingSystem;
        OperatingSystemVersion = this.OperatingSystemVersion;
        CpuArchitecture = this.CpuArchitecture;
        CpuModel = this.CpuModel;
        LogicalProcessorCount = this.LogicalProcessorCount;
        InstalledPhysicalMemoryGb = this.InstalledPhysicalMemoryGb;
        UsablePhysicalMemoryGb = this.UsablePhysicalMemoryGb;
        AvailablePhysicalMemoryGb = this.AvailablePhysicalMemoryGb;
        MonitorCount = this.MonitorCount;
        SystemDrive = this.SystemDrive;
        SystemDriveFreeGb = this.SystemDriveFreeGb;
        SystemDriveTotalGb = this.SystemDriveTotalGb;
        DeviceName = this.DeviceName;
        WindowsProfile = this.WindowsProfile;
        AudioDevices = this.AudioDevices;
    }
}

public sealed record AudioDeviceSnapshot
{
    /// <summary>
    /// Count defaults to 1, so each snapshot stands for one device unless the caller sets a larger
    /// count.
    /// </summary>
    public AudioDeviceSnapshot(
        string Name,
        string Transport,
        string Manufacturer,
        string Status,
        bool LikelyHeadset,
        int Count = 1)
    {
        this.Name = Name;
        this.Transport = Transport;
        this.Manufacturer = Manufacturer;
        this.Status = Status;
        this.LikelyHeadset = LikelyHeadset;
        this.Count = Count;
    }

    public string Name { get; init; }
    public string Transport { get; init; }
    public string Manufacturer { get; init; }
    public string Status { get; init; }
    public bool LikelyHeadset { get; init; }
    public int Count { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's parameter order. Keep the two in step so that
    /// deconstructing and then reconstructing gives back an equal record.
    /// </summary>
    public void Deconstruct(
        out string Name,
        out string Transport,
        out string Manufacturer,
        out string Status,
        out bool LikelyHeadset,
        out int Count)
    {
        Name = this.Name;
        Transport = this.Transport;
        Manufacturer = this.Manufacturer;
        Status = this.Status;
        LikelyHeadset = this.LikelyHeadset;
        Count = this.Count;
    }
}

public sealed record LatencyMetrics
{
    /// <summary>
    /// SuccessfulSamplesMs has no default and isn't checked for null, so callers decide what an
    /// empty run looks like.
    /// </summary>
    public LatencyMetrics(
        double AverageMs,
        double MedianMs,
        double P95Ms,
        double MaximumMs,
        double JitterMs,
        double PacketLossPercent,
        IReadOnlyList<double> SuccessfulSamplesMs)
    {
        this.AverageMs = AverageMs;
        this.MedianMs = MedianMs;
        this.P95Ms = P95Ms;
        this.MaximumMs = MaximumMs;
        this.JitterMs = JitterMs;
        this.PacketLossPercent = PacketLossPercent;
        this.SuccessfulSamplesMs = SuccessfulSamplesMs;
    }

    public double AverageMs { get; init; }
    public double MedianMs { get; init; }
    public double P95Ms { get; init; }
    public double MaximumMs { get; init; }
    public double JitterMs { get; init; }
    public double PacketLossPercent { get; init; }
    /// <summary>
    /// This list holds only the successful samples. When packets are lost, its length is smaller
    /// than the number of probes sent, so the probe count can't be recovered from it.
    /// </summary>
    public IReadOnlyList<double> SuccessfulSamplesMs { get; init; }

    public void Deconstruct(
        out double AverageMs,
        out double MedianMs,
        out double P95Ms,
        out double MaximumMs,
        out double JitterMs,
        out double PacketLossPercent,
        out IReadOnlyList<double> SuccessfulSamplesMs)
    {
        AverageMs = this.AverageMs;
        MedianMs = this.MedianMs;
        P95Ms = this.P95Ms;
        MaximumMs = this.MaximumMs;
        JitterMs = this.JitterMs;
        PacketLossPercent = this.PacketLossPercent;
        SuccessfulSamplesMs = this.SuccessfulSamplesMs;
    }
}

public sealed record ThroughputMetrics
{
    /// <summary>
    /// The byte counts sit alongside the Mbps rates, so a rate can be checked against the bytes
    /// moved. For example, 12,500,000 bytes in 10 seconds is 100,000,000 bits over 10 seconds,
    /// which is 10 Mbps.
    /// </summary>
    public ThroughputMetrics(
        double DownloadMbps,
        double UploadMbps,
        long DownloadBytes,
        long UploadBytes)
    {
        this.DownloadMbps = DownloadMbps;
        this.UploadMbps = UploadMbps;
        this.DownloadBytes = DownloadBytes;
        this.UploadBytes = UploadBytes;
    }

    public double DownloadMbps { get; init; }
    public double UploadMbps { get; init; }
    public long DownloadBytes { get; init; }
    public long UploadBytes { get; init; }

    public void Deconstruct(
        out double DownloadMbps,
        out double UploadMbps,
        out long DownloadBytes,
        out long UploadBytes)
    {
        DownloadMbps = this.DownloadMbps;
        UploadMbps = this.UploadMbps;
        DownloadBytes = this.DownloadBytes;
        UploadBytes = this.UploadBytes;
    }
}
