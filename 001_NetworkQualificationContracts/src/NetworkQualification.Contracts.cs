/*
 * Immutable result records for network quality checks: latency under load, a reliability run and a
 * UDP echo test, with the loaded-latency record nesting one per-direction record for download and
 * one for upload.
 */
using System.Collections.Generic;

namespace NetworkQualification.Contracts;

public sealed record LoadedLatencyDirectionMetrics(
    double AverageMs,
    double P95Ms,
    double MaximumMs,
    double PacketLossPercent,
    int ProbeAttempts,
    IReadOnlyList<double> SuccessfulSamplesMs);

/// <summary>
/// Holds separate direction records for download and upload, each with its own samples and loss
/// figures.
/// </summary>
public sealed record LoadedLatencyMetrics(
    LoadedLatencyDirectionMetrics Download,
    LoadedLatencyDirectionMetrics Upload,
    double DownloadIncreaseMs,
    double UploadIncreaseMs);

public sealed record ReliabilityMetrics(
    int DurationSeconds,
    int ProbeAttempts,
    int FailedProbes,
    int Disconnects,
    int AdapterChanges,
    double MaximumLatencyMs);

/// <summary>
/// The last two parameters are optional, so callers may omit them and get null and false.
/// </summary>
public sealed record UdpQualityMetrics(
    bool Available,
    string Status,
    int DurationSeconds,
    int PacketsSent,
    int PacketsReceivedByServer,
    int EchoesReceivedByClient,
    double RoundTripPacketLossPercent,
    double UplinkPacketLossPercent,
    double DownlinkPacketLossPercent,
    double AverageRttMs,
    double P95RttMs,
    double MaximumRttMs,
    double JitterMs,
    IReadOnlyList<string>? ServerObservedIpAddresses = null,
    bool SourceAddressChanged = false);
