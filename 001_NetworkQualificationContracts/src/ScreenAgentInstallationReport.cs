/*
 * Declares a record summarizing one screen-agent installation: timing, machine and user, nullable
 * previous and target profile and version, installer exit code, validation checks and outcome
 * flags.
 */
namespace NetworkQualification.Contracts;

public sealed record ScreenAgentInstallationReport(
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    string ComputerName,
    string WindowsUserName,
    string TargetProfile,
    string? PreviousProfile,
    string? PreviousVersion,
    string TargetVersion,
    int InstallerExitCode,
    string? EncryptedBackupPath,
    IReadOnlyList<ScreenAgentValidationItem> Checks,
    bool Success,
    bool RebootRecommended
);
