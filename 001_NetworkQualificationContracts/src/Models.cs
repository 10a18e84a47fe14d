/*
 * Defines the contract types for a network qualification check: a policy of pass and fail
 * thresholds with test sizes and durations, a scan mode, UDP probe settings, and the request that
 * starts a session.
 */
namespace NetworkQualification.Contracts;

/// <summary>
/// Each metric has a pass value and a fail value; for download and upload the defaults coincide,
/// while for RTT, jitter and loss they leave a band, e.g. an average RTT of 120 ms is above the 100
/// ms pass value but not above the 150 ms fail value.
/// </summary>
public sealed record QualificationPolicy
{
    public string Version { get; init; } = "dalvobex-pilot-3";
    public double PassDownloadMbps { get; init; } = 30.0;
    public double FailDownloadBelowMbps { get; init; } = 30.0;
    public double PassUploadMbps { get; init; } = 10.0;
    public double FailUploadBelowMbps { get; init; } = 10.0;
    public double PassAverageRttMs { get; init; } = 100.0;
    public double FailAverageRttAboveMs { get; init; } = 150.0;
    public double PassP95RttMs { get; init; } = 150.0;
    public double FailP95RttAboveMs { get; init; } = 250.0;
    public double PassJitterMs { get; init; } = 15.0;
    public double FailJitterAboveMs { get; init; } = 20.0;
    public double PassPacketLossPercent { get; init; } = 0.5;
    public double FailPacketLossAbovePercent { get; init; } = 1.0;
    public bool WiFiRequiresReview { get; init; } = true;
    public bool VpnAllowed { get; init; } = true;
    public bool MobileAllowed { get; init; } = true;
    public int LatencyProbeCount { get; init; } = 30;
    /// <summary>
    /// Defaults to 300 seconds, which is five minutes.
    /// </summary>
    public int ReliabilityDurationSeconds { get; init; } = 300;
    public int ThroughputDurationSeconds { get; init; } = 15;
    public double MaximumMeasuredMbps { get; init; } = 100.0;
    /// <summary>
    /// 32 * 1024 * 1024 is 33,554,432 bytes, and the upload default is half of that, which keeps
    /// both well within int range.
    /// </summary>
    public int DownloadBytes { get; init; } = 32 * 1024 * 1024;
    public int UploadBytes { get; init; } = 16 * 1024 * 1024;
}

/// <summary>
/// NewHire is the full qualification with an invitation token; QuickPreshift is the short check for
/// a registered email.
/// </summary>
public enum ScanMode
{
    NewHire,
    QuickPreshift,
}

public sealed record UdpProbeConfiguration(
    bool Enabled,
    string Host,
    int Port,
    int DurationSeconds,
    int PacketIntervalMilliseconds,
    int PacketSizeBytes);

/// <summary>
/// When omitted, Mode defaults to NewHire and CampaignId to null.
/// </summary>
public sealed record StartSessionRequest(
    string CandidateEmail,
    string InvitationToken,
    string ClientVersion,
    ScanMode Mode = ScanMode.NewHire,
    string? CampaignId = null);
