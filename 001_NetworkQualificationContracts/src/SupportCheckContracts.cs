/*
 * Immutable records that carry support-check data and cleanup-consent data: definitions of checks,
 * results for each check grouped into a submission tagged with computer and Windows user names,
 * and receipts that each return an identifier with a recorded timestamp.
 */
namespace NetworkQualification.Contracts;

public sealed record SupportCheckDefinition(
    Guid Id,
    string Kind,
    string Target,
    DateTimeOffset CreatedAt);

/// <summary>
/// Record equality compares all seven members by value, so two results differ when any field,
/// including Detail, differs.
/// </summary>
public sealed record SupportCheckResult(
    Guid DefinitionId,
    string Kind,
    string Target,
    bool Found,
    string Status,
    string MatchedName,
    string Detail);

public sealed record SupportCheckSubmission(
    DateTimeOffset CheckedAt,
    string ComputerName,
    string WindowsUserName,
    IReadOnlyList<SupportCheckResult> Results);

public sealed record SupportCheckRunReceipt(
    Guid RunId,
    DateTimeOffset RecordedAt);

public sealed record SupportCleanupConsentRequest(
    string ConsentVersion,
    DateTimeOffset AcceptedAt,
    string ConsentText,
    string ComputerName,
    string WindowsUserName,
    int ApplicationCount,
    int LocalAccountCount,
    int FolderCount,
    int RegistryKeyCount);

public sealed record SupportCleanupConsentReceipt(
    Guid ConsentId,
    DateTimeOffset RecordedAt);
