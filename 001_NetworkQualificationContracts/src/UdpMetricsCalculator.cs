namespace NetworkQualification.Contracts;

/// <summary>Calculates voice-quality measures from raw UDP probe observations.</summary>
public static class UdpMetricsCalculator
{
    /// <summary>Calculates interpretable UDP quality measures from one probe session.</summary>
    /// <param name="durationSeconds">The measured probe duration in seconds.</param>
    /// <param name="packetsSent">The number of probes sent by the client.</param>
    /// <param name="packetsReceivedByServer">The number of probes received by the server.</param>
    /// <param name="roundTripSamplesMs">Round-trip times for responses that reached the client.</param>
    /// <param name="serverObservedIpAddresses">The IP addresses the server observed as the authenticated probe source.</param>
    /// <param name="sourceAddressChanged">Whether at least two authenticated packets shared a session but used different source addresses.</param>
    /// <returns>The calculated UDP quality measures.</returns>
    public static UdpQualityMetrics Calculate(
        int durationSeconds,
        int packetsSent,
        int packetsReceivedByServer,
        IReadOnlyCollection<double> roundTripSamplesMs,
        IReadOnlyList<string>? serverObservedIpAddresses = null,
        bool sourceAddressChanged = false)
    {
        var packetsReceivedByClient = roundTripSamplesMs.Count;
        var hasResponses = packetsReceivedByClient > 0;
        // Only the sorted copy is used for the percentile and the maximum; jitter below keeps the
        // original arrival order.
        var ordered = roundTripSamplesMs.Order().ToArray();
        // Jitter is the mean absolute difference between consecutive round trips; samples 10, 14,
        // 11 give differences 4 and 3, so the jitter is 3.5.
        var jitter = roundTripSamplesMs
            .Zip(roundTripSamplesMs.Skip(1), (first, second) => Math.Abs(second - first))
            .ToArray();

        return new UdpQualityMetrics(
            Available: hasResponses,
            Status: hasResponses ? "UDP voice-quality probe completed." : "No UDP responses were received.",
            DurationSeconds: durationSeconds,
            PacketsSent: packetsSent,
            PacketsReceivedByServer: packetsReceivedByServer,
            EchoesReceivedByClient: packetsReceivedByClient,
            PercentLost(packetsSent, packetsReceivedByClient),
            PercentLost(packetsSent, packetsReceivedByServer),
            PercentLost(packetsReceivedByServer, packetsReceivedByClient),
            AverageRttMs: hasResponses ? roundTripSamplesMs.Average() : 0,
            P95RttMs: hasResponses ? Percentile(ordered, 0.95) : 0,
            MaximumRttMs: hasResponses ? ordered[^1] : 0,
            JitterMs: jitter.Length == 0 ? 0 : jitter.Average(),
            ServerObservedIpAddresses: serverObservedIpAddresses,
            SourceAddressChanged: sourceAddressChanged);
    }

    /// <summary>
    /// A zero or negative expected count gives 0 rather than dividing by zero; the clamp caps
    /// results to 0..100, for example when more packets are received than were sent.
    /// </summary>
    private static double PercentLost(int expected, int received)
        => expected <= 0 ? 0 : Math.Clamp((expected - received) * 100.0 / expected, 0, 100);

    private static double Percentile(IReadOnlyList<double> ordered, double percentile)
    {
        // Nearest-rank percentile: with 20 samples, ceil(0.95 * 20) - 1 = 18, the 19th smallest
        // value.
        var index = (int)Math.Ceiling(percentile * ordered.Count) - 1;
        return ordered[Math.Clamp(index, 0, ordered.Count - 1)];
    }
}
