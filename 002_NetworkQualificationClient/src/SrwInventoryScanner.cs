using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public static class SrwInventoryScanner
{
    private const string Pending = "SrwInventoryScanner is filled by issue 6.";
    public static Task<SupportInventory> ScanAsync(CancellationToken cancellationToken) => throw new NotImplementedException(Pending);
    public static bool IsSrwName(string value) => throw new NotImplementedException(Pending);
    public static bool IsAllowedCleanupFolder(string path) => throw new NotImplementedException(Pending);
}
