// Stand-in for the BELVOTO telemetry gateway: stores the zipped ScreenAgent logs that the
// --belvoto-mode worker sends, for ingestion keys listed in the settings.
using System.Collections.Concurrent;
using NetworkQualification.Contracts;

namespace NetworkQualification.Server;

public sealed record BelvotoKeySettings
{
    public string Key { get; init; } = "";
    public string CampaignId { get; init; } = "";
    public string CampaignName { get; init; } = "";
}

public sealed record BelvotoSettings
{
    public List<BelvotoKeySettings> IngestionKeys { get; init; } = [];
    /// <summary>How long one device must wait between reports.</summary>
    public int MinimumIntervalMinutes { get; init; } = 60;
    public int RetentionDays { get; init; } = 30;
}

internal static class BelvotoRoutes
{
    public static void MapBelvotoRoutes(this WebApplication app, string dataDirectory)
    {
        var lastReport = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        app.MapPost("/api/v1/belvoto/reports", async (HttpContext context, BelvotoSettings settings) =>
        {
            var presented = context.Request.Headers["X-BELVOTO-Key"].FirstOrDefault();
            var key = settings.IngestionKeys.FirstOrDefault(candidate => ServerApp.SameToken(presented, candidate.Key));
            if (key is null) return ServerApp.Error(401, "The ingestion key is not recognized.");
            var device = context.Request.Headers["X-BELVOTO-Device"].FirstOrDefault() ?? "";
            if (string.IsNullOrWhiteSpace(device)) return ServerApp.Error(400, "The device name is missing.");

            var now = DateTimeOffset.UtcNow;
            var previous = lastReport.GetValueOrDefault(device);
            if (now - previous < TimeSpan.FromMinutes(settings.MinimumIntervalMinutes) ||
                !lastReport.TryUpdate(device, now, previous) && !lastReport.TryAdd(device, now))
                return ServerApp.Error(429, "This device already reported recently.");

            var receipt = new BelvotoTelemetryUploadReceipt(Guid.NewGuid(), key.CampaignId, key.CampaignName, now,
                now.AddDays(settings.RetentionDays));
            var folder = Directory.CreateDirectory(Path.Combine(dataDirectory, "belvoto")).FullName;
            await using (var output = File.Create(Path.Combine(folder, $"{receipt.ReportId:N}.zip")))
                await context.Request.Body.CopyToAsync(output, context.RequestAborted);
            return Results.Ok(receipt);
        });
    }
}
