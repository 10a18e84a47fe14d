/*
 * Records carrying per-volume BitLocker state and TPM state, with nullable fields for values that
 * could not be read.
 */
namespace NetworkQualification.Client;

public sealed record BitLockerVolumeReport(
    string? MountPoint,
    string? VolumeType,
    string? VolumeStatus,
    string? ProtectionStatus,
    int? EncryptionPercentage,
    string? EncryptionMethod,
    IReadOnlyList<string> KeyProtectorTypes);

/// <summary>
/// Nullable flags let "unknown" differ from false.
/// </summary>
public sealed record TpmReport(
    bool? Present,
    bool? Ready,
    bool? Enabled,
    bool? Activated,
    bool? Owned,
    bool? RestartPending,
    string? Manufacturer,
    string? ManufacturerVersion);
