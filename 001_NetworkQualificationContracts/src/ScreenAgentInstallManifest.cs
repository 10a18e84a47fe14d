/*
 * Immutable records describing an agent installation: a manifest of installer and configuration
 * settings, a profile that wraps one manifest with access key values and optional encoded
 * templates, and a name, status and detail result item.
 */
namespace NetworkQualification.Contracts;

/// <summary>
/// The two template hash parameters default to null, so callers may omit them.
/// </summary>
public sealed record ScreenAgentInstallManifest(
    string ProfileName,
    string InstallerUrl,
    string InstallerSha256,
    long InstallerSizeBytes,
    string SignerThumbprint,
    string ProductVersion,
    string ProductCode,
    string UpgradeCode,
    string AccessKeyIdSha256,
    string AccessKeySecretSha256,
    string RegionType,
    string ResolveUser,
    int FramePerSecond,
    string ResolutionLevel,
    bool LoadCertificates,
    bool Statistics,
    string InstallPath,
    IReadOnlyList<string> ConnectivityHosts,
    IReadOnlyList<int> UdpPorts,
    int LocalPort,
    string? IniTemplateSha256 = null,
    string? JsonTemplateSha256 = null);

public sealed record ScreenAgentInstallProfile(
    ScreenAgentInstallManifest Manifest,
    string AccessKeyId,
    string AccessKeySecret,
    string? IniTemplateBase64 = null,
    string? JsonTemplateBase64 = null);

/// <summary>
/// Status is a plain string rather than an enum, so any value is accepted.
/// </summary>
public sealed record ScreenAgentValidationItem(
    string Name,
    string Status,
    string Detail);
