using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetworkQualification.Client;

/// <summary>
/// Report shape produced from an inspection. Nullable fields stay null when a value could not be
/// read, so null means unknown, not false or empty. Inspection notes are kept apart from findings
/// and recommendations.
/// </summary>
public sealed record DiskEncryptionReport(
    DateTimeOffset CollectedAt,
    string Assessment,
    string? WindowsEdition,
    string? WindowsVersion,
    string? SystemManufacturer,
    string? SystemModel,
    string? FirmwareType,
    bool? SecureBootEnabled,
    string? SystemDiskPartitionStyle,
    string? Pcr7Configuration,
    string? DeviceEncryptionSupport,
    TpmReport Tpm,
    IReadOnlyList<BitLockerVolumeReport> Volumes,
    IReadOnlyList<string> Findings,
    IReadOnlyList<string> Recommendations,
    IReadOnlyList<string> InspectionNotes);

/// <summary>
/// Dma lists default to null, so absent data stays distinct from an empty list.
/// </summary>
internal sealed record BitLockerInspectionPayload(
    string? WindowsEdition,
    string? WindowsVersion,
    string? SystemManufacturer,
    string? SystemModel,
    string? FirmwareType,
    bool? SecureBootEnabled,
    string? SystemDiskPartitionStyle,
    TpmReport Tpm,
    IReadOnlyList<BitLockerVolumeReport> Volumes,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string>? DmaBlockingDevices = null,
    IReadOnlyList<string>? DmaAllowedBusOverrides = null);

public static class BitLockerInspector
{
    private const string Pending = "BitLockerInspector is filled by issue 5.";
    public static string GuidanceUrl => throw new NotImplementedException(Pending);
    public static Task<DiskEncryptionReport> CaptureElevatedAsync(CancellationToken cancellationToken) => throw new NotImplementedException(Pending);
    public static Task<DiskEncryptionReport> CaptureAsync(CancellationToken cancellationToken) => throw new NotImplementedException(Pending);
    public static Task<int> RunElevatedWorkerAsync(string path) => throw new NotImplementedException(Pending);
}
