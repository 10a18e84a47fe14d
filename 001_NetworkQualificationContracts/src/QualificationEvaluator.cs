/*
 * Turns an uploaded network test submission and a policy into a single decision. Evaluate checks
 * each throughput and latency figure against two thresholds and files a message as a failure or a
 * review. It then adds checks for disconnects, VPN, mobile and Wi-Fi links, and for a connection
 * that could not be classified. The most severe non-empty list sets the outcome, and all messages
 * become the decision's reasons. The UDP probe records only carry packet counts and measurements,
 * and Evaluate does not read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace NetworkQualification.Contracts;

public sealed record CompleteUdpProbeRequest(
    int PacketsSent);

public sealed record CompleteUdpProbeResponse(
    int PacketsReceived,
    double UplinkPacketLossPercent,
    double ServerArrivalJitterMs,
    IReadOnlyList<string>? ServerObservedIpAddresses = null,
    bool SourceAddressChanged = false);

/// <summary>Evidence uploaded after the client completes all transfer tests.</summary>
public sealed record QualificationSubmission(
    Guid SessionId,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    NetworkEnvironmentSnapshot Environment,
    HardwareSnapshot Hardware,
    LatencyMetrics Latency,
    UdpQualityMetrics UdpQuality,
    LoadedLatencyMetrics LoadedLatency,
    ThroughputMetrics Throughput,
    ReliabilityMetrics Reliability,
    string ClientVersion);

/// <summary>Superseded marks a result that a later test replaced.</summary>
public enum QualificationOutcome
{
    Passed,
    PassedWithWarnings,
    Unknown,
    Failed,
    Superseded,
}

public sealed record QualificationDecision(
    Guid TestId,
    QualificationOutcome Outcome,
    IReadOnlyList<string> Reasons,
    string PolicyVersion,
    DateTimeOffset EvaluatedAt);

public static class QualificationEvaluator
{
    /// <summary>
    /// A null testId gets a new Guid, and EvaluatedAt is the current UTC time, so two calls on the
    /// same input differ in ID and timestamp.
    /// </summary>
    public static QualificationDecision Evaluate(
        QualificationSubmission submission,
        QualificationPolicy policy,
        Guid? testId = null)
    {
        // These are three severity levels; the order they are concatenated in below is also the
        // order of Reasons.
        var failures = new List<string>();
        var reviews = new List<string>();
        var recommendations = new List<string>();

        CompareLower(submission.Throughput.DownloadMbps, policy.PassDownloadMbps, policy.FailDownloadBelowMbps,
            "Download speed", "Mbps", failures, reviews);
        CompareLower(submission.Throughput.UploadMbps, policy.PassUploadMbps, policy.FailUploadBelowMbps,
            "Upload speed", "Mbps", failures, reviews);
        CompareUpper(submission.Latency.AverageMs, policy.PassAverageRttMs, policy.FailAverageRttAboveMs,
            "Average latency", "ms", failures, reviews);
        CompareUpper(submission.Latency.P95Ms, policy.PassP95RttMs, policy.FailP95RttAboveMs,
            "95th-percentile latency", "ms", failures, reviews);
        CompareUpper(submission.Latency.JitterMs, policy.PassJitterMs, policy.FailJitterAboveMs,
            "Jitter", "ms", failures, reviews);
        CompareUpper(submission.Latency.PacketLossPercent, policy.PassPacketLossPercent,
            policy.FailPacketLossAbovePercent, "Packet loss", "%", failures, reviews);

        // Even one interruption is a failure, and no policy setting relaxes it.
        if (submission.Reliability.Disconnects > 0)
        {
            failures.Add($"{submission.Reliability.Disconnects} connection interruption(s) detected.");
        }
        if (submission.Environment.VpnDetected && !policy.VpnAllowed)
        {
            failures.Add("A VPN or tunnel adapter was detected.");
        }
        // Either signal counts as mobile, so a connection reported as another kind still fails if
        // a mobile adapter is seen and mobile is not allowed.
        if (submission.Environment.Connection == ConnectionKind.Mobile || submission.Environment.MobileAdapterDetected)
        {
            if (!policy.MobileAllowed) failures.Add("A mobile or hotspot connection was detected.");
        }
        // Wi-Fi only adds a recommendation, so on its own it can at most turn Passed into
        // PassedWithWarnings.
        if (submission.Environment.Connection == ConnectionKind.WiFi && policy.WiFiRequiresReview)
        {
            recommendations.Add("The test was completed over Wi-Fi; wired Ethernet is strongly recommended.");
        }
        // An unclassified link goes to reviews, which gives Unknown unless something failed.
        if (submission.Environment.Connection == ConnectionKind.Unknown)
        {
            reviews.Add("The active network connection could not be classified.");
        }

        // Any failure wins, then any review, then any recommendation; Superseded is never produced
        // here.
        var outcome = failures.Count > 0
            ? QualificationOutcome.Failed
            : reviews.Count > 0
                ? QualificationOutcome.Unknown
                : recommendations.Count > 0
                    ? QualificationOutcome.PassedWithWarnings
                    : QualificationOutcome.Passed;

        var combined = failures.Concat(reviews).Concat(recommendations).ToArray();
        // With nothing to report, a single success message is used, so Reasons is never empty.
        var reasons = combined.Length == 0
            ? ["All configured network requirements were met."]
            : combined;

        return new QualificationDecision(
            testId ?? Guid.NewGuid(),
            outcome,
            reasons,
            policy.Version,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Handles figures where higher is better. With pass 50 and fail below 25: 20 fails, 30 is a
    /// review, and 50 passes. A value equal to failBelow is not a failure. A NaN value compares
    /// false both times and adds nothing.
    /// </summary>
    private static void CompareLower(double value, double passAtOrAbove, double failBelow,
        string label, string unit, ICollection<string> failures, ICollection<string> reviews)
    {
        if (value < failBelow)
        {
            failures.Add($"{label} was {value:F1} {unit}; at least {failBelow:F1} {unit} is required.");
        }
        else if (value < passAtOrAbove)
        {
            reviews.Add($"{label} was {value:F1} {unit}; {passAtOrAbove:F1} {unit} is preferred.");
        }
    }

    /// <summary>
    /// Mirrors CompareLower for figures where lower is better. With pass 30 and fail above 60 ms:
    /// 70 fails, 45 is a review, and exactly 60 is only a review. Values are printed to one decimal
    /// place.
    /// </summary>
    private static void CompareUpper(double value, double passAtOrBelow, double failAbove,
        string label, string unit, ICollection<string> failures, ICollection<string> reviews)
    {
        if (value > failAbove)
        {
            failures.Add($"{label} was {value:F1} {unit}; no more than {failAbove:F1} {unit} is allowed.");
        }
        else if (value > passAtOrBelow)
        {
            reviews.Add($"{label} was {value:F1} {unit}; {passAtOrBelow:F1} {unit} or less is preferred.");
        }
    }
}
