using System.Text;
using NetworkQualification.Client;
using NetworkQualification.Contracts;

namespace NetworkQualification.Tests.Client;

public class ScreenAgentTests
{
    private static async Task<(ScreenAgentInstallManifest Manifest, ScreenAgentInstallProfile Profile)> NationsAsync(StubServer server)
    {
        using var client = new SupportClient(server.Url);
        await client.StartSessionAsync(new StartSupportSessionRequest("support.user@example.com", null!, "test"), CancellationToken.None);
        return (await client.GetScreenAgentManifestAsync(CancellationToken.None),
            await client.GetScreenAgentProfileAsync(CancellationToken.None));
    }

    private static string Filled(string template, ScreenAgentInstallProfile profile) =>
        template.Replace("{{AccessKeyId}}", profile.AccessKeyId).Replace("{{AccessKeySecret}}", profile.AccessKeySecret);

    [Fact]
    public async Task TheServedProfileAndInstallerPassTheManifestChecksAndChangedOnesDoNot()
    {
        await using var server = await StubServer.StartAsync();
        var (manifest, profile) = await NationsAsync(server);

        var (ini, json) = ScreenAgentInstallCoordinator.VerifyProfile(manifest, profile);
        Assert.Contains("Profile=Nations", ini);
        Assert.Contains("{{AccessKeyId}}", json);
        Assert.Throws<InvalidOperationException>(() => ScreenAgentInstallCoordinator.VerifyProfile(manifest, profile with { AccessKeyId = "OTHER" }));
        Assert.Throws<InvalidOperationException>(() => ScreenAgentInstallCoordinator.VerifyProfile(manifest, profile with
        {
            JsonTemplateBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json + " "))
        }));
        Assert.Throws<InvalidOperationException>(() => ScreenAgentInstallCoordinator.VerifyProfile(manifest, profile with { IniTemplateBase64 = null }));

        var installer = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ScreenAgent.msi");
        using (var http = new HttpClient())
            await File.WriteAllBytesAsync(installer, await http.GetByteArrayAsync(manifest.InstallerUrl));
        ScreenAgentInstallCoordinator.VerifyInstaller(manifest, installer);

        var bytes = await File.ReadAllBytesAsync(installer);
        bytes[0] ^= 1;
        await File.WriteAllBytesAsync(installer, bytes);
        Assert.Contains("SHA-256", Assert.Throws<InvalidOperationException>(() => ScreenAgentInstallCoordinator.VerifyInstaller(manifest, installer)).Message);
        await File.WriteAllBytesAsync(installer, [.. bytes, 0]);
        Assert.Contains("size", Assert.Throws<InvalidOperationException>(() => ScreenAgentInstallCoordinator.VerifyInstaller(manifest, installer)).Message);
    }

    [Fact]
    public async Task TheProfileIsJudgedFromTheApprovedKeyOrTheProfileNamed()
    {
        await using var server = await StubServer.StartAsync();
        var (manifest, profile) = await NationsAsync(server);
        var (ini, json) = ScreenAgentInstallCoordinator.VerifyProfile(manifest, profile);

        Assert.Equal(ScreenAgentProfileKind.Nations, ScreenAgentScanner.JudgeProfile(manifest, Filled(ini!, profile), null));
        Assert.Equal(ScreenAgentProfileKind.Nations, ScreenAgentScanner.JudgeProfile(manifest, null, Filled(json!, profile)));
        Assert.Equal(ScreenAgentProfileKind.Nrtc,
            ScreenAgentScanner.JudgeProfile(manifest, "[ScreenAgent]\r\nProfile=NRTC\r\nAccessKeyId=NRTC-KEY\r\n", null));
        // Claiming the target profile without its approved key proves nothing.
        Assert.Equal(ScreenAgentProfileKind.Unknown,
            ScreenAgentScanner.JudgeProfile(manifest, "[ScreenAgent]\r\nProfile=Nations\r\nAccessKeyId=COPIED\r\n", null));
        Assert.Equal(ScreenAgentProfileKind.Unknown, ScreenAgentScanner.JudgeProfile(manifest, null, null));
    }

    [Fact]
    public async Task ConnectivityItemsCarryTheNamesAndStatusesTheWindowReads()
    {
        Assert.Equal(new ScreenAgentValidationItem(".NET Framework 4+", "fail", ".NET Framework 4 or newer was not found."),
            ScreenAgentScanner.FrameworkItem(null));
        Assert.Equal("pass", ScreenAgentScanner.FrameworkItem(533320).Status);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var unreachable = await ScreenAgentScanner.CheckHostAsync(http, "127.0.0.1:1", CancellationToken.None);
        Assert.Equal("HTTPS 127.0.0.1:1", unreachable.Name);
        Assert.Equal("warning", unreachable.Status);
    }

    [Fact]
    public void TheReportSucceedsOnlyWhenNoStepFailedAndAsksForARestartOnTheInstallersWord()
    {
        var manifest = new ScreenAgentInstallManifest("NRTC", "https://example.com/a.msi", "", 1, "", "24.3.0.12", "{P}", "{U}",
            "", "", "US", "", 5, "", false, false, "", [], [], 0);
        var request = new ScreenAgentInstallRequest("https://example.com", null!, manifest,
            new ScreenAgentState(ScreenAgentProfileKind.Unknown, "23.1.0.0"), false, null);
        var good = new ScreenAgentState(ScreenAgentProfileKind.Nrtc, "24.3.0.12");

        var restart = ScreenAgentInstallCoordinator.BuildReport(request, DateTimeOffset.UtcNow, 3010, null,
            ScreenAgentInstallCoordinator.ValidateInstallation(manifest, good, 3010, false));
        Assert.True(restart.Success);
        Assert.True(restart.RebootRecommended);
        Assert.Equal("Unknown", restart.PreviousProfile);

        var skipped = ScreenAgentInstallCoordinator.BuildReport(request, DateTimeOffset.UtcNow, 0, null,
            ScreenAgentInstallCoordinator.ValidateInstallation(manifest, good, 0, true));
        Assert.True(skipped.Success);
        Assert.False(skipped.RebootRecommended);

        var failed = ScreenAgentInstallCoordinator.ValidateInstallation(manifest, new ScreenAgentState(ScreenAgentProfileKind.Unknown, "23.1.0.0"), 1603, false);
        Assert.Equal(["fail", "fail", "fail"], failed.Select(check => check.Status));
        Assert.False(ScreenAgentInstallCoordinator.BuildReport(request, DateTimeOffset.UtcNow, 1603, null, failed).Success);
    }

    [Fact]
    public async Task TheWorkerRewritesItsProgressFileWhileTheLauncherReadsIt()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "screenagent-x.progress.json");
        await ScreenAgentInstallCoordinator.WriteJsonAsync(path, new ScreenAgentInstallProgress("Downloading", "", 10));

        // The launcher's poll holds the file open as ReadJsonAsync opens it.
        await using var reader = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        await ScreenAgentInstallCoordinator.WriteJsonAsync(path, new ScreenAgentInstallProgress("Configuring", "", 80));
        Assert.Contains("Configuring", await new StreamReader(reader).ReadToEndAsync());
    }
}
