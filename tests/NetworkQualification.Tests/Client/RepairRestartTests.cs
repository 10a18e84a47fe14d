using NetworkQualification.Client;

namespace NetworkQualification.Tests.Client;

public class RepairRestartTests
{
    [Fact]
    public void OnlyTheTwoRepairArgumentsResumeARepair()
    {
        Assert.Equal(RepairKind.WindowsApp, RepairRestart.RequestedRepair(["--resume-repair", "windows-app"]));
        Assert.Equal(RepairKind.Nrtc, RepairRestart.RequestedRepair(["--resume-repair", "nrtc"]));
        Assert.Null(RepairRestart.RequestedRepair(["--resume-repair", "other"]));
        Assert.Null(RepairRestart.RequestedRepair([]));
    }

    [Fact]
    public void TheRunOnceCommandQuotesAFullExecutablePathAndRefusesAnythingElse()
    {
        var app = Path.Combine(Path.GetTempPath(), "Mission Control", "MissionControl.exe");

        Assert.Equal($"\"{app}\" --resume-repair nrtc", RepairRestart.ResumeCommand(app, RepairKind.Nrtc));
        Assert.Null(RepairRestart.ResumeCommand("MissionControl.exe", RepairKind.Nrtc));
        Assert.Null(RepairRestart.ResumeCommand(Path.Combine(Path.GetTempPath(), "dotnet.exe"), RepairKind.Nrtc));
        Assert.Null(RepairRestart.ResumeCommand(Path.Combine(Path.GetTempPath(), "a\"b.exe"), RepairKind.Nrtc));
        Assert.Null(RepairRestart.ResumeCommand(Path.Combine(Path.GetTempPath(), new string('x', 250) + ".exe"), RepairKind.WindowsApp));
    }

    [Fact]
    public void TheWindowsAppScriptGetsItsValuesAsQuotedLiterals()
    {
        var script = WindowsAppRepair.BuildScript(true, @"C:\Users\O'Neil\repair.log", "S-1-5-21-1-2-3-1001");

        Assert.StartsWith(" $logPath = 'C:\\Users\\O''Neil\\repair.log'\n$expectedSid = 'S-1-5-21-1-2-3-1001'\n $install = $true\n", script);
    }
}
