using System.Collections.Generic;

namespace NetworkQualification.Contracts;

/// <summary>
/// Sealed records give value equality over every property. Two snapshots built from the same
/// readings compare equal, as long as they share the same AudioDevices list instance.
/// The last three parameters are optional and default to null. Consumers must treat a null
/// DeviceName, WindowsProfile or AudioDevices as "not supplied", which is not the same as an
/// empty value: a null AudioDevices means no audio list was supplied, while an empty list means no
/// devices were reported. Record equality compares this list by reference, not by its contents.
/// </summary>
public sealed record HardwareSnapshot(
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
    IReadOnlyList<AudioDeviceSnapshot>? AudioDevices = null);

/// <summary>
/// Count defaults to 1, so each snapshot stands for one device unless the caller sets a larger
/// count.
/// </summary>
public sealed record AudioDeviceSnapshot(
    string Name,
    string Transport,
    string Manufacturer,
    string Status,
    bool LikelyHeadset,
    int Count = 1);

/// <summary>
/// SuccessfulSamplesMs has no default and isn't checked for null, so callers decide what an
/// empty run looks like. This list holds only the successful samples. When packets are lost, its
/// length is smaller than the number of probes sent, so the probe count can't be recovered from it.
/// </summary>
public sealed record LatencyMetrics(
    double AverageMs,
    double MedianMs,
    double P95Ms,
    double MaximumMs,
    double JitterMs,
    double PacketLossPercent,
    IReadOnlyList<double> SuccessfulSamplesMs);

/// <summary>
/// The byte counts sit alongside the Mbps rates, so a rate can be checked against the bytes
/// moved. For example, 12,500,000 bytes in 10 seconds is 100,000,000 bits over 10 seconds,
/// which is 10 Mbps.
/// </summary>
public sealed record ThroughputMetrics(
    double DownloadMbps,
    double UploadMbps,
    long DownloadBytes,
    long UploadBytes);
