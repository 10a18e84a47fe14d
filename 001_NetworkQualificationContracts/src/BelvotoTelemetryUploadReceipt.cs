namespace NetworkQualification.Contracts;

/// <summary>Acknowledgement returned by the private BELVOTO telemetry gateway after storing a report.</summary>
/// <param name="ReportId">The identifier supplied by the upstream NQ platform.</param>
/// <param name="CampaignId">The campaign identifier from the upstream NQ platform.</param>
/// <param name="CampaignName">The campaign name snapshot from the upstream NQ platform.</param>
/// <param name="ReceivedAt">The UTC timestamp at which the gateway stored the report.</param>
/// <param name="ExpiresAt">The UTC timestamp after which the gateway deletes the covering telemetry batch.</param>
public sealed record BelvotoTelemetryUploadReceipt(
    Guid ReportId,
    string CampaignId,
    string CampaignName,
    DateTimeOffset ReceivedAt,
    DateTimeOffset ExpiresAt);
