using System.Security.Cryptography;
using NetworkQualification.Contracts;

namespace NetworkQualification.Tests.Contracts;

public class UdpMetricsCalculatorTests
{
    [Fact]
    public void LossPercentagesComeFromTheThreeCounts()
    {
        // 20 sent, 16 reached the server, 12 echoes came back.
        var metrics = UdpMetricsCalculator.Calculate(5, 20, 16, Enumerable.Repeat(10.0, 12).ToArray());

        Assert.True(metrics.Available);
        Assert.Equal(12, metrics.EchoesReceivedByClient);
        Assert.Equal(40, metrics.RoundTripPacketLossPercent, 6);
        Assert.Equal(20, metrics.UplinkPacketLossPercent, 6);
        Assert.Equal(25, metrics.DownlinkPacketLossPercent, 6);
    }

    [Fact]
    public void MoreReceivedThanSentClampsToZero()
    {
        var metrics = UdpMetricsCalculator.Calculate(5, 2, 4, [1.0, 2.0, 3.0]);
        Assert.Equal(0, metrics.RoundTripPacketLossPercent);
        Assert.Equal(0, metrics.UplinkPacketLossPercent);
        Assert.Equal(25, metrics.DownlinkPacketLossPercent, 6);
    }

    [Fact]
    public void PercentileIsNearestRankAndJitterKeepsArrivalOrder()
    {
        var samples = Enumerable.Range(1, 20).Select(value => (double)value).Reverse().ToArray();
        var metrics = UdpMetricsCalculator.Calculate(5, 20, 20, samples, ["127.0.0.1"], true);
        Assert.Equal(19, metrics.P95RttMs);
        Assert.Equal(20, metrics.MaximumRttMs);
        Assert.Equal(10.5, metrics.AverageRttMs, 6);
        Assert.Equal(1, metrics.JitterMs, 6);
        Assert.True(metrics.SourceAddressChanged);

        Assert.Equal(3.5, UdpMetricsCalculator.Calculate(1, 3, 3, [10.0, 14.0, 11.0]).JitterMs, 6);
    }

    [Fact]
    public void NoResponsesIsUnavailableWithZeroTimes()
    {
        var metrics = UdpMetricsCalculator.Calculate(5, 10, 0, []);
        Assert.False(metrics.Available);
        Assert.Equal("No UDP responses were received.", metrics.Status);
        Assert.Equal(100, metrics.RoundTripPacketLossPercent);
        Assert.Equal(0, metrics.AverageRttMs);
        Assert.Equal(0, metrics.JitterMs);
    }
}

public class UdpProbeProtocolTests
{
    private static readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);

    [Fact]
    public void RequestAndResponseRoundTrip()
    {
        var session = Guid.NewGuid();
        var request = UdpProbeProtocol.CreateRequest(session, 7, 123456789, 160, Secret);
        Assert.Equal(160, request.Length);
        Assert.True(UdpProbeProtocol.TryValidateRequest(request, Secret, out var asked));
        Assert.Equal(new UdpProbePacket(session, 7, 123456789), asked);

        var response = UdpProbeProtocol.CreateResponse(request, Secret);
        Assert.True(UdpProbeProtocol.TryValidateResponse(response, Secret, out var answered));
        Assert.Equal(asked, answered);
        Assert.True(UdpProbeProtocol.TryReadSessionId(response, out var read));
        Assert.Equal(session, read);
        Assert.Equal(UdpProbeProtocol.HeaderLength, UdpProbeProtocol.CreateRequest(session, 1, 1, 0, Secret).Length);
    }

    [Fact]
    public void TamperedForeignOrShortDatagramsAreRefused()
    {
        var request = UdpProbeProtocol.CreateRequest(Guid.NewGuid(), 1, 42, 100, Secret);

        var changed = (byte[])request.Clone();
        changed[^1] ^= 0x01;
        Assert.False(UdpProbeProtocol.TryValidateRequest(changed, Secret, out _));
        Assert.False(UdpProbeProtocol.TryValidateResponse(request, Secret, out _));
        Assert.False(UdpProbeProtocol.TryValidateRequest(request, RandomNumberGenerator.GetBytes(32), out _));
        Assert.False(UdpProbeProtocol.TryValidateRequest(request.AsSpan(0, UdpProbeProtocol.HeaderLength - 1), Secret, out _));
        Assert.False(UdpProbeProtocol.TryReadSessionId(request.AsSpan(0, 10), out var none));
        Assert.Equal(Guid.Empty, none);
        var foreign = (byte[])request.Clone();
        foreign[0] = 0;
        Assert.False(UdpProbeProtocol.TryReadSessionId(foreign, out _));
    }
}
