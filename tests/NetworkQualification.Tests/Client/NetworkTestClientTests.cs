using NetworkQualification.Client;
using NetworkQualification.Contracts;

namespace NetworkQualification.Tests.Client;

public class NetworkTestClientTests
{
    private const string Invited = "new.hire@example.com";
    private const string Invitation = "INVITE-2026-0001";

    /// <summary>
    /// These settings shorten the new-hire policy so the full scan finishes in a few seconds on
    /// loopback.
    /// </summary>
    private static readonly string[] ShortNewHirePolicy =
    [
        "--Qualification:Policies:NewHire:LatencyProbeCount=5",
        "--Qualification:Policies:NewHire:ThroughputDurationSeconds=2",
        "--Qualification:Policies:NewHire:DownloadBytes=2000000",
        "--Qualification:Policies:NewHire:UploadBytes=1000000",
        // Loopback is far faster than this cap, so the download fails the 30 Mbps minimum.
        "--Qualification:Policies:NewHire:MaximumMeasuredMbps=20",
        "--Qualification:Udp:DurationSeconds=1",
    ];

    /// <summary>
    /// Each call starts its own 60 second limit, so a call that hangs fails the test instead of
    /// blocking it.
    /// </summary>
    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    [Fact]
    public async Task FullScanMeasuresWhatWasSentAndTheServerDecidesByItsPolicy()
    {
        await using var server = await StubServer.StartAsync(ShortNewHirePolicy);
        using var client = new NetworkTestClient(server.Url);
        var cancellationToken = Timeout();

        var session = await client.StartSessionAsync(new StartSessionRequest(Invited, Invitation, "test", ScanMode.NewHire), cancellationToken);
        Assert.Equal(ScanMode.NewHire, session.Mode);

        var latencyProgress = new List<int>();
        var latency = await client.MeasureLatencyAsync(session.Policy.LatencyProbeCount, latencyProgress.Add, cancellationToken);
        // Progress is reported once per finished probe, counting from 1 to the policy's probe
        // count.
        Assert.Equal([1, 2, 3, 4, 5], latencyProgress);
        Assert.Equal(5, latency.SuccessfulSamplesMs.Count);
        Assert.Equal(0, latency.PacketLossPercent);
        Assert.Equal(latency.SuccessfulSamplesMs.Max(), latency.MaximumMs);

        var udpProgress = new List<double>();
        var udp = await client.MeasureUdpQualityAsync(udpProgress.Add, cancellationToken);
        Assert.True(udp.Available, udp.Status);
        Assert.InRange(udp.PacketsSent, 1, 51);
        // On loopback no datagram is lost, so the server receives every packet sent and the client
        // gets every echo back.
        Assert.Equal(udp.PacketsSent, udp.PacketsReceivedByServer);
        Assert.Equal(udp.PacketsSent, udp.EchoesReceivedByClient);
        // The server sees the client's loopback address.
        Assert.Equal(["127.0.0.1"], udp.ServerObservedIpAddresses);
        Assert.Equal(1, udpProgress[^1]);

        var throughputProgress = new List<ThroughputProgress>();
        var result = await client.MeasureThroughputAsync(latency, throughputProgress.Add, cancellationToken);
        Assert.Equal(2_000_000, result.Throughput.DownloadBytes);
        Assert.Equal(1_000_000, result.Throughput.UploadBytes);
        // The measured rate is held at the 20 Mbps cap, which is below the policy's 30 Mbps
        // minimum.
        Assert.Equal(20, result.Throughput.DownloadMbps);
        Assert.Equal(ThroughputPhase.Download, throughputProgress[0].Phase);
        // Progress starts in the download phase and ends with the upload phase at 1.
        Assert.Equal(new ThroughputProgress(ThroughputPhase.Upload, 1), throughputProgress[^1]);
        Assert.True(result.LoadedLatency.Download.ProbeAttempts >= result.LoadedLatency.Download.SuccessfulSamplesMs.Count);
        Assert.True(result.LoadedLatency.UploadIncreaseMs >= 0);

        var seconds = new List<int>();
        var reliability = await client.ObserveReliabilityAsync(2, seconds.Add, cancellationToken);
        Assert.Equal([1, 2], seconds);
        // Two seconds give two probes with no failures or disconnects. Adapter changes and maximum
        // latency are taken from the result because they depend on the machine.
        Assert.Equal(new ReliabilityMetrics(2, 2, 0, 0, reliability.AdapterChanges, reliability.MaximumLatencyMs), reliability);

        // This starts from the evaluator test's sample submission and replaces every measured
        // field with this run's values.
        var measured = Contracts.QualificationEvaluatorTests.Submission() with
        {
            SessionId = session.SessionId,
            Latency = latency,
            UdpQuality = udp,
            LoadedLatency = result.LoadedLatency,
            Throughput = result.Throughput,
            Reliability = reliability,
        };
        var decision = await client.SubmitAsync(measured, cancellationToken);
        // The only reason for failure is the capped download speed. The policy version shows that
        // the server applied the new-hire policy.
        Assert.Equal(QualificationOutcome.Failed, decision.Outcome);
        Assert.Equal(["Download speed was 20.0 Mbps; at least 30.0 Mbps is required."], decision.Reasons);
        Assert.Equal("dalvobex-pilot-3", decision.PolicyVersion);
    }

    [Fact]
    public async Task QuickCheckOpensAQuickSessionForARegisteredEmailWithoutAToken()
    {
        await using var server = await StubServer.StartAsync();
        using var client = new NetworkTestClient(server.Url);

        // A registered email with an empty invitation is enough to start a quick pre-shift
        // session.
        var session = await client.StartSessionAsync(new StartSessionRequest("agent@example.com", "", "test", ScanMode.QuickPreshift), Timeout());

        Assert.Equal(ScanMode.QuickPreshift, session.Mode);
        Assert.Equal("dalvobex-quick-1", session.Policy.Version);
        Assert.Equal(20, session.Policy.ReliabilityDurationSeconds);
        var latency = await client.MeasureLatencyAsync(session.Policy.LatencyProbeCount, _ => { }, Timeout());
        // The quick policy's probe count gives ten latency samples.
        Assert.Equal(10, latency.SuccessfulSamplesMs.Count);
    }

    [Fact]
    public async Task RefusedSessionsCarryTheServersText()
    {
        await using var server = await StubServer.StartAsync();
        using var client = new NetworkTestClient(server.Url);

        // The client throws with the server's own message, not a generic one.
        var wrongToken = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.StartSessionAsync(new StartSessionRequest(Invited, "INVITE-WRONG", "test"), Timeout()));
        Assert.Equal("The invitation token is not valid for this email address.", wrongToken.Message);
        var unregistered = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.StartSessionAsync(new StartSessionRequest("stranger@example.com", "", "test", ScanMode.QuickPreshift), Timeout()));
        Assert.Equal("This email address is not registered for quick checks.", unregistered.Message);
    }

    [Fact]
    public async Task UdpNotOfferedIsUnavailable()
    {
        // With UDP disabled on the server, the client reports UDP as unavailable and sends no
        // packets.
        await using var server = await StubServer.StartAsync("--Qualification:Udp:Enabled=false");
        using var client = new NetworkTestClient(server.Url);
        await client.StartSessionAsync(new StartSessionRequest(Invited, Invitation, "test"), Timeout());

        var udp = await client.MeasureUdpQualityAsync(_ => { }, Timeout());

        Assert.False(udp.Available);
        Assert.Equal(0, udp.PacketsSent);
    }

    [Fact]
    public async Task ProbesThatFailCountAsLostAndAsOneInterruption()
    {
        // This is not "await using", because the progress callback disposes the server partway
        // through the test.
        var server = await StubServer.StartAsync();
        using var client = new NetworkTestClient(server.Url);
        await client.StartSessionAsync(new StartSessionRequest(Invited, Invitation, "test"), Timeout());

        // The server goes away after the second probe, so the last two find nobody.
        var latency = await client.MeasureLatencyAsync(4, completed =>
        {
            // The server is disposed synchronously inside the callback, so it is already gone when
            // the third probe starts.
            if (completed == 2) server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }, Timeout());
        Assert.Equal(2, latency.SuccessfulSamplesMs.Count);
        // Two of four probes are lost, which is 50 percent.
        Assert.Equal(50, latency.PacketLossPercent);

        var reliability = await client.ObserveReliabilityAsync(2, _ => { }, Timeout());
        Assert.Equal(2, reliability.FailedProbes);
        // Two failed probes in a row count as one disconnect.
        Assert.Equal(1, reliability.Disconnects);
    }
}
