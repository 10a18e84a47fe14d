using System.Security.Cryptography;
using NetworkQualification.Client;
using NetworkQualification.Contracts;

namespace NetworkQualification.Tests.Client;

public class SupportClientTests
{
    private const string SupportEmail = "support.user@example.com";

    /// <summary>Reports synchronously, so the last value is there when the call returns.</summary>
    private sealed class Recorder<T> : IProgress<T>
    {
        public List<T> Values { get; } = [];
        public void Report(T value) => Values.Add(value);
    }

    private static StartSupportSessionRequest Request(string email) => new(email, null!, "test");

    [Fact]
    public async Task DiagnosticsSequenceRecordsEveryStepAndTheUploadMatchesTheFile()
    {
        await using var server = await StubServer.StartAsync($"--DataDirectory={Directory.CreateTempSubdirectory().FullName}");
        using var client = new SupportClient(server.Url);
        var archive = Path.GetTempFileName();
        await File.WriteAllBytesAsync(archive, RandomNumberGenerator.GetBytes(300_000));

        var session = await client.StartSessionAsync(Request(SupportEmail), CancellationToken.None);
        Assert.True(session.AllowDiagnostics && session.AllowCleanup);
        Assert.Equal("DX-1001", session.DalvobexId);
        await client.ValidateSessionAsync(CancellationToken.None);
        var checks = await client.GetCheckDefinitionsAsync(CancellationToken.None);
        Assert.Equal(["process:ScreenAgent.exe", "service:Spooler"], checks.Select(check => $"{check.Kind}:{check.Target}"));
        var run = await client.SubmitCheckRunAsync(new SupportCheckSubmission(DateTimeOffset.UtcNow, "PC", "user",
            [new SupportCheckResult(checks[0].Id, "process", "ScreenAgent.exe", false, "Not running", "", "")]), CancellationToken.None);
        Assert.NotEqual(Guid.Empty, run.RunId);
        var consent = await client.RecordCleanupConsentAsync(new SupportCleanupConsentRequest(
            "v1", DateTimeOffset.UtcNow, "text", "PC", "user", 1, 0, 2, 1), CancellationToken.None);
        Assert.NotEqual(Guid.Empty, consent.ConsentId);

        var progress = new Recorder<double>();
        var receipt = await client.UploadAsync(archive, "diagnostics", progress, CancellationToken.None);

        Assert.Equal(new FileInfo(archive).Length, receipt.SizeBytes);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(archive))).ToLowerInvariant(), receipt.Sha256);
        Assert.Equal("diagnostics", receipt.Kind);
        Assert.Equal(1, progress.Values[^1]);
    }

    [Fact]
    public async Task RefusedEmailsAndBadSessionsCarryTheServersText()
    {
        await using var server = await StubServer.StartAsync();
        using var client = new SupportClient(server.Url);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.StartSessionAsync(Request("stranger@example.com"), CancellationToken.None));
        Assert.Equal("This email address is not registered for Dalvobex support.", refused.Message);

        var session = await client.StartSessionAsync(Request(SupportEmail), CancellationToken.None);
        var unknownProfile = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.GetScreenAgentManifestAsync(CancellationToken.None, "Elsewhere"));
        Assert.Equal("No approved ScreenAgent profile has that name.", unknownProfile.Message);

        client.ResumeSession(session with { SessionToken = "forged" });
        var forged = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ValidateSessionAsync(CancellationToken.None));
        Assert.Equal("The support session is not valid or has expired. Start again.", forged.Message);
    }

    [Fact]
    public async Task AnExpiredSessionIsRefused()
    {
        await using var server = await StubServer.StartAsync("--Support:SessionMinutes=0");
        using var client = new SupportClient(server.Url);
        await client.StartSessionAsync(Request(SupportEmail), CancellationToken.None);

        var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetCheckDefinitionsAsync(CancellationToken.None));
        Assert.Equal("The support session is not valid or has expired. Start again.", expired.Message);
    }
}
