using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public sealed record ScreenAgentInstallStatus(
    bool Success,
    string Message,
    string? BackupPath,
    bool RebootRecommended);

/// <summary>Percent is 0 to 100; the "Installation" phase has none worth showing.</summary>
public sealed record ScreenAgentInstallProgress(string Phase, string Detail, double Percent);

public static class ScreenAgentInstallCoordinator
{
    private const string Pending = "ScreenAgentInstallCoordinator is filled by issue 7.";
    public static Task<ScreenAgentInstallStatus> RunElevatedAsync(string serverUrl, StartSupportSessionResponse session, ScreenAgentInstallManifest manifest, ScreenAgentState state, IProgress<ScreenAgentInstallProgress> progress, CancellationToken cancellationToken, bool removeForRepair, string? resumeEmail) => throw new NotImplementedException(Pending);
    public static Task<int> RunElevatedWorkerAsync(string requestPath) => throw new NotImplementedException(Pending);
}

internal static class ScreenAgentRepairCheckpoint
{
    private const string Missing = "ScreenAgentRepairCheckpoint is filled by issue 7.";
    internal static bool Pending => throw new NotImplementedException(Missing);
    internal static bool HasRestarted() => throw new NotImplementedException(Missing);
    internal static string? TakeResumeEmail() => throw new NotImplementedException(Missing);
}
