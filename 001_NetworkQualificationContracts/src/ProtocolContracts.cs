/*
 * Declares positional records for a support session: the start request, the response carrying a
 * token, its expiry and permission flags, and a receipt for each upload.
 */
namespace NetworkQualification.Contracts;

public sealed record StartSupportSessionRequest(
    string Email,
    string SupportCode,
    string ClientVersion
);

public sealed record StartSupportSessionResponse(
    Guid SessionId,
    string SessionToken,
    DateTimeOffset ExpiresAt,
    bool AllowDiagnostics,
    bool AllowCleanup,
    string? DalvobexId
);

public sealed record SupportUploadReceipt(
    Guid UploadId,
    string Kind,
    string FileName,
    long SizeBytes,
    string Sha256,
    DateTimeOffset UploadedAt
);
