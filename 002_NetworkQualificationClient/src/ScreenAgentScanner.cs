using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

/// <summary>NotInstalled is the state with no ScreenAgent on the machine at all.</summary>
public enum ScreenAgentProfileKind { NotInstalled, Nations, Nrtc, Unknown }

public sealed record ScreenAgentState(ScreenAgentProfileKind Profile, string? InstalledVersion);

public static class ScreenAgentScanner
{
    private const string Pending = "ScreenAgentScanner is filled by issue 7.";
    public static ScreenAgentState Scan(ScreenAgentInstallManifest manifest) => throw new NotImplementedException(Pending);
    public static Task<IReadOnlyList<ScreenAgentValidationItem>> CheckConnectivityAsync(ScreenAgentInstallManifest manifest, CancellationToken cancellationToken) => throw new NotImplementedException(Pending);
}
