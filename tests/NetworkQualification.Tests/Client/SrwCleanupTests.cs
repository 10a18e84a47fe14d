using NetworkQualification.Client;

namespace NetworkQualification.Tests.Client;

public class SrwCleanupTests
{
    [Theory]
    [InlineData("cleanup-")]
    [InlineData("screenagent-")]
    public async Task TheElevatedWorkersLeaveARequestPathTheyDidNotRecognizeAlone(string prefix)
    {
        var outside = Path.Combine(Directory.CreateTempSubdirectory().FullName, $"{prefix}{Guid.NewGuid():N}.request");
        await File.WriteAllTextAsync(outside, "kept");

        Assert.Equal(1, prefix == "cleanup-"
            ? await CleanupLaunchCoordinator.RunElevatedWorkerAsync(outside)
            : await ScreenAgentInstallCoordinator.RunElevatedWorkerAsync(outside));
        Assert.True(File.Exists(outside));
    }

    [Fact]
    public async Task AChildPastItsTimeLimitIsStopped()
    {
        var marker = Path.Combine(Directory.CreateTempSubdirectory().FullName, "finished");

        var result = await SrwCleanupEngine.RunProcessAsync(
            "sh", ["-c", $"sleep 0.5 && touch '{marker}'"], TimeSpan.FromMilliseconds(100), CancellationToken.None);
        await Task.Delay(1500);

        Assert.Equal(-1, result.ExitCode);
        Assert.False(File.Exists(marker));
    }
}
