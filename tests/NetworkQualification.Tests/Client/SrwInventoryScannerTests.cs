using NetworkQualification.Client;

namespace NetworkQualification.Tests.Client;

public class SrwInventoryScannerTests
{
    [Theory]
    [InlineData("ThinScale Secure Remote Worker", true)]
    [InlineData(@"C:\Program Files\ThinScale\SRW\unins000.exe", true)]
    [InlineData("SecureRemoteWorkerService", true)]
    [InlineData("BELVOTO Agent", true)]
    [InlineData("belvoto-updater.exe", true)]
    [InlineData("Microsoft Teams", false)]
    [InlineData(@"C:\Program Files\Google\Chrome\Application\chrome.exe", false)]
    [InlineData("", false)]
    public void SrwNamesAreRecognised(string value, bool expected) =>
        Assert.Equal(expected, SrwInventoryScanner.IsSrwName(value));

    [Fact]
    public void OnlyAllowlistedFoldersThemselvesMayBeCleaned()
    {
        // ProgramData is the special folder every platform names; the BELVOTO log root is under it.
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var belvoto = Path.Combine(programData, "BELVOTO");

        Assert.True(SrwInventoryScanner.IsAllowedCleanupFolder(belvoto));
        Assert.True(SrwInventoryScanner.IsAllowedCleanupFolder(Path.Combine(programData, "thinscale") + Path.DirectorySeparatorChar));
        Assert.False(SrwInventoryScanner.IsAllowedCleanupFolder(programData));
        Assert.False(SrwInventoryScanner.IsAllowedCleanupFolder(Path.GetPathRoot(programData)!));
        Assert.False(SrwInventoryScanner.IsAllowedCleanupFolder(Path.Combine(belvoto, "..", "..")));
        Assert.False(SrwInventoryScanner.IsAllowedCleanupFolder(Path.Combine(belvoto, "Logs")));
        Assert.False(SrwInventoryScanner.IsAllowedCleanupFolder(Path.Combine(programData, "Microsoft")));
        Assert.False(SrwInventoryScanner.IsAllowedCleanupFolder("BELVOTO"));
    }
}
