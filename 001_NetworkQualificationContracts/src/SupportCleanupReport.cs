namespace NetworkQualification.Contracts;

/// <summary>Redacted result of an explicit counsellor-operated cleanup action.</summary>
/// <param name="StartedAt">The UTC timestamp when cleanup started.</param>
/// <param name="CompletedAt">The UTC timestamp when cleanup finished.</param>
/// <param name="ComputerName">The friendly workstation identifier.</param>
/// <param name="UserName">The operating-system user that ran cleanup.</param>
/// <param name="Before">The support inventory before cleanup.</param>
/// <param name="After">The support inventory after cleanup.</param>
/// <param name="Actions">Per-component operational outcomes.</param>
/// <param name="RebootRecommended">True when an installer completed but Windows requested or required restarting.</param>
/// <param name="ConsentVersion">The version of the cleanup warning the operator accepted.</param>
/// <param name="ConsentAcceptedAt">The UTC timestamp when the operator accepted the cleanup warning.</param>
/// <param name="ConsentText">The exact warning text the operator acknowledged.</param>
public sealed record SupportCleanupReport(
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    string? ComputerName,
    string? UserName,
    SupportInventory Before,
    SupportInventory After,
    IReadOnlyList<SupportCleanupAction> Actions,
    bool RebootRecommended,
    string ConsentVersion,
    DateTimeOffset ConsentAcceptedAt,
    string ConsentText);
