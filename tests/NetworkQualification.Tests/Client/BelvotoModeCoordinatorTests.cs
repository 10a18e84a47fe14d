using System.IO.Compression;
using NetworkQualification.Client;

namespace NetworkQualification.Tests.Client;

public class BelvotoModeCoordinatorTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    private static string Log(DirectoryInfo folder, string name, double daysOld, long length = 10)
    {
        var path = Path.Combine(folder.FullName, name);
        using (var file = File.Create(path)) file.SetLength(length);
        File.SetLastWriteTimeUtc(path, Now.AddDays(-daysOld).UtcDateTime);
        return path;
    }

    private static async Task<(string Status, int Count, string[] Entries)> CollectAsync(DirectoryInfo logs)
    {
        var archive = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logs.zip");
        var result = await BelvotoModeCoordinator.CollectLogsAsync(archive, logs.FullName, Now);
        using var zip = ZipFile.OpenRead(archive);
        return (result.Status, result.FileCount, zip.Entries.Select(entry => entry.FullName).Order().ToArray());
    }

    [Fact]
    public async Task OnlyTheLastWeeksLogsAreSentAtMostTen()
    {
        var logs = Directory.CreateTempSubdirectory();
        // Twelve logs between 0 and 5.5 days old, one 8 days old and a .txt file. The test expects
        // only the ten newest .log files from the last week, so recent10 and recent11 are dropped.
        for (var day = 0; day < 12; day++) Log(logs, $"recent{day:00}.log", day * 0.5);
        Log(logs, "old.log", 8);
        Log(logs, "notes.txt", 0);

        var (status, count, entries) = await CollectAsync(logs);

        Assert.Equal("collected", status);
        Assert.Equal(10, count);
        Assert.Equal(Enumerable.Range(0, 10).Select(day => $"screenagent/recent{day:00}.log"), entries);
    }

    [Fact]
    public async Task TheNewestLogIsSentWhenNoneIsRecent()
    {
        var logs = Directory.CreateTempSubdirectory();
        Log(logs, "older.log", 20);
        // Both logs are older than a week, and the test expects only the newer one to be sent.
        Log(logs, "newest.log", 9);

        Assert.Equal(["screenagent/newest.log"], (await CollectAsync(logs)).Entries);
    }

    [Fact]
    public async Task TheBudgetKeepsTheTailOfAnOversizedLogAndStopsThere()
    {
        var logs = Directory.CreateTempSubdirectory();
        // This 21 MiB log is larger than the 20 MiB that the test expects in the archive. It is
        // one day old, so it is the newest log and is collected first.
        var big = Log(logs, "big.log", 1, 21L * 1024 * 1024);
        await using (var file = new FileStream(big, FileMode.Open)) { file.Seek(-4, SeekOrigin.End); file.Write("TAIL"u8); }
        // Writing the tail sets the write time from the real clock, not the fixed Now. Resetting
        // it keeps big.log one day old and newer than older.log.
        File.SetLastWriteTimeUtc(big, Now.AddDays(-1).UtcDateTime);
        Log(logs, "older.log", 2);

        var archive = Path.Combine(Directory.CreateTempSubdirectory().FullName, "logs.zip");
        var result = await BelvotoModeCoordinator.CollectLogsAsync(archive, logs.FullName, Now);

        // older.log is recent enough to be sent, but it is left out because the budget is used up.
        Assert.Equal(1, result.FileCount);
        using var zip = ZipFile.OpenRead(archive);
        var entry = Assert.Single(zip.Entries);
        Assert.Equal("screenagent/big.tail.log", entry.FullName);
        // Only the last 20 MiB are kept, so the entry ends with the marker written at the end of
        // the file.
        Assert.Equal(20L * 1024 * 1024, entry.Length);
        using var reader = new StreamReader(entry.Open());
        Assert.EndsWith("TAIL", await reader.ReadToEndAsync());
    }

    [Fact]
    public async Task MissingAndUnreadableLogsAreToldApart()
    {
        // An empty folder counts as "missing". A log that exists but cannot be opened counts as
        // "unavailable".
        Assert.Equal("missing", (await CollectAsync(Directory.CreateTempSubdirectory())).Status);

        var logs = Directory.CreateTempSubdirectory();
        var held = Log(logs, "held.log", 1);
        // This handle must stay open while logs are collected, so that held.log cannot be read.
        using var exclusive = new FileStream(held, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var (status, count, _) = await CollectAsync(logs);
        Assert.Equal("unavailable", status);
        Assert.Equal(0, count);
    }

    [Fact]
    public void OnlyThePerUserInstallFolderCountsAsTheInstalledCopy()
    {
        // RunAsync answers 3 outside this folder. RunAsync itself cannot run here: its state
        // machine names MainWindow, a WPF type that the plain runtime cannot load.
        var appData = Path.Combine(Path.GetTempPath(), "AppData");
        var installed = Path.Combine(appData, "Dalvobex", "Network Qualification");
        // A trailing separator still counts as the install folder. A subfolder of it, or another
        // folder under AppData, does not.
        Assert.True(BelvotoModeCoordinator.IsInstalledCopy(installed + Path.DirectorySeparatorChar, appData));
        Assert.False(BelvotoModeCoordinator.IsInstalledCopy(Path.Combine(installed, "bin"), appData));
        Assert.False(BelvotoModeCoordinator.IsInstalledCopy(Path.Combine(appData, "Downloads"), appData));
    }
}
