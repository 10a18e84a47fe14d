// Stand-in for the support server: support sessions, check definitions, check runs, cleanup
// consents, uploads and the ScreenAgent manifest, profile and installer.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NetworkQualification.Contracts;

namespace NetworkQualification.Server;

public sealed record SupportAccountSettings
{
    public string Email { get; init; } = "";
    public bool AllowDiagnostics { get; init; }
    public bool AllowCleanup { get; init; }
    public string? DalvobexId { get; init; }
}

public sealed record SupportCheckSettings
{
    public string Kind { get; init; } = "";
    public string Target { get; init; } = "";
}

/// <summary>
/// One approved ScreenAgent profile. The templates are the config files' text, in which
/// {{AccessKeyId}} and {{AccessKeySecret}} stand for the profile's keys.
/// </summary>
public sealed record ScreenAgentProfileSettings
{
    public string ProfileName { get; init; } = "";
    public string AccessKeyId { get; init; } = "";
    public string AccessKeySecret { get; init; } = "";
    public string? IniTemplate { get; init; }
    public string? JsonTemplate { get; init; }
    public string SignerThumbprint { get; init; } = "";
    public string ProductVersion { get; init; } = "";
    public string ProductCode { get; init; } = "";
    public string UpgradeCode { get; init; } = "";
    public string RegionType { get; init; } = "";
    public string ResolveUser { get; init; } = "";
    public int FramePerSecond { get; init; }
    public string ResolutionLevel { get; init; } = "";
    public bool LoadCertificates { get; init; }
    public bool Statistics { get; init; }
    public string InstallPath { get; init; } = "";
    public List<string> ConnectivityHosts { get; init; } = [];
    public List<int> UdpPorts { get; init; } = [];
    public int LocalPort { get; init; }
}

public sealed record SupportSettings
{
    public int SessionMinutes { get; init; } = 60;
    public List<SupportAccountSettings> Accounts { get; init; } = [];
    public List<SupportCheckSettings> Checks { get; init; } = [];
    /// <summary>The file served as the ScreenAgent installer, relative to the app's folder.</summary>
    public string ScreenAgentInstaller { get; init; } = "screenagent/ScreenAgent.msi";
    public List<ScreenAgentProfileSettings> ScreenAgentProfiles { get; init; } = [];
}

internal sealed record SupportSession(StartSupportSessionResponse Response, SupportAccountSettings Account);

internal sealed class SupportSessions(SupportSettings settings)
{
    private readonly ConcurrentDictionary<Guid, SupportSession> _sessions = new();

    /// <summary>Built once, so every session sees the same definitions with stable ids.</summary>
    public IReadOnlyList<SupportCheckDefinition> Checks { get; } = settings.Checks
        .Select(check => new SupportCheckDefinition(Guid.NewGuid(), check.Kind, check.Target, DateTimeOffset.UtcNow))
        .ToArray();

    public SupportSession Add(SupportSession session) => _sessions[session.Response.SessionId] = session;

    public SupportSession? Authorize(Guid id, HttpContext context) =>
        _sessions.GetValueOrDefault(id) is { } session &&
        session.Response.ExpiresAt > DateTimeOffset.UtcNow &&
        ServerApp.SameToken(context.Request.Headers["X-Support-Session"].FirstOrDefault(), session.Response.SessionToken)
            ? session
            : null;
}

internal static class SupportRoutes
{
    private const string Sessions = "/api/v1/support/sessions";
    private const string InstallerPath = "/downloads/screenagent/installer.msi";

    public static void MapSupportRoutes(this WebApplication app, string dataDirectory)
    {
        app.MapPost(Sessions, (StartSupportSessionRequest request, SupportSettings settings, SupportSessions sessions) =>
        {
            // The client sends no support code, so the registered email alone decides.
            var account = settings.Accounts.FirstOrDefault(account =>
                string.Equals(account.Email, request.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (account is null)
                return ServerApp.Error(403, "This email address is not registered for Dalvobex support.");
            var session = sessions.Add(new SupportSession(new StartSupportSessionResponse(
                Guid.NewGuid(),
                ServerApp.NewToken(),
                DateTimeOffset.UtcNow.AddMinutes(settings.SessionMinutes),
                account.AllowDiagnostics,
                account.AllowCleanup,
                account.DalvobexId), account));
            return Results.Ok(session.Response);
        });

        app.MapGet(Sessions + "/{id:guid}", (Guid id, HttpContext context, SupportSessions sessions) =>
            sessions.Authorize(id, context) is { } session
                ? Results.Ok(new { session.Response.SessionId, session.Response.ExpiresAt })
                : Unauthorized());

        app.MapGet(Sessions + "/{id:guid}/checks", (Guid id, HttpContext context, SupportSessions sessions) =>
            sessions.Authorize(id, context) is null ? Unauthorized() : Results.Ok(sessions.Checks));

        app.MapPost(Sessions + "/{id:guid}/check-runs", async (Guid id, SupportCheckSubmission submission,
            HttpContext context, SupportSessions sessions) =>
        {
            if (sessions.Authorize(id, context) is null) return Unauthorized();
            var receipt = new SupportCheckRunReceipt(Guid.NewGuid(), DateTimeOffset.UtcNow);
            await StoreAsync(dataDirectory, id, $"check-run-{receipt.RunId:N}.json", submission);
            return Results.Ok(receipt);
        });

        app.MapPost(Sessions + "/{id:guid}/cleanup-consents", async (Guid id, SupportCleanupConsentRequest consent,
            HttpContext context, SupportSessions sessions) =>
        {
            if (sessions.Authorize(id, context) is not { } session) return Unauthorized();
            if (!session.Response.AllowCleanup)
                return ServerApp.Error(403, "This support session does not authorize SRW/BELVOTO cleanup.");
            var receipt = new SupportCleanupConsentReceipt(Guid.NewGuid(), DateTimeOffset.UtcNow);
            await StoreAsync(dataDirectory, id, $"cleanup-consent-{receipt.ConsentId:N}.json", consent);
            return Results.Ok(receipt);
        });

        app.MapPost(Sessions + "/{id:guid}/uploads", async (Guid id, string kind, HttpContext context, SupportSessions sessions) =>
        {
            if (sessions.Authorize(id, context) is null) return Unauthorized();
            if (string.IsNullOrWhiteSpace(kind) || !kind.All(character => char.IsAsciiLetterOrDigit(character) || character == '-'))
                return ServerApp.Error(400, "The upload kind is not recognized.");
            var uploadId = Guid.NewGuid();
            var fileName = $"{kind}-{uploadId:N}.zip";
            var folder = Directory.CreateDirectory(Path.Combine(dataDirectory, "support", id.ToString("N"))).FullName;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size = 0;
            await using (var output = File.Create(Path.Combine(folder, fileName)))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await context.Request.Body.ReadAsync(buffer, context.RequestAborted)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), context.RequestAborted);
                    size += read;
                }
            }
            return Results.Ok(new SupportUploadReceipt(uploadId, kind, fileName, size,
                Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(), DateTimeOffset.UtcNow));
        });

        app.MapGet(Sessions + "/{id:guid}/screenagent/manifest", (Guid id, string profileName, HttpContext context,
            SupportSessions sessions, SupportSettings settings) =>
        {
            if (sessions.Authorize(id, context) is null) return Unauthorized();
            return FindProfile(settings, profileName) is { } profile
                ? Results.Ok(Manifest(profile, settings, context.Request))
                : UnknownProfile();
        });

        app.MapGet(Sessions + "/{id:guid}/screenagent/profile", (Guid id, string profileName, HttpContext context,
            SupportSessions sessions, SupportSettings settings) =>
        {
            if (sessions.Authorize(id, context) is not { } session) return Unauthorized();
            // The profile carries the access keys, so only a session allowed to install gets it.
            if (!session.Response.AllowCleanup)
                return ServerApp.Error(403, "This support session does not authorize software installation.");
            if (FindProfile(settings, profileName) is not { } profile) return UnknownProfile();
            return Results.Ok(new ScreenAgentInstallProfile(
                Manifest(profile, settings, context.Request),
                profile.AccessKeyId,
                profile.AccessKeySecret,
                profile.IniTemplate is null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(profile.IniTemplate)),
                profile.JsonTemplate is null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(profile.JsonTemplate))));
        });

        app.MapGet(InstallerPath, (SupportSettings settings) =>
            Results.File(InstallerFile(settings), "application/x-msi", "ScreenAgent.msi"));
    }

    private static ScreenAgentProfileSettings? FindProfile(SupportSettings settings, string profileName) =>
        settings.ScreenAgentProfiles.FirstOrDefault(profile =>
            string.Equals(profile.ProfileName, profileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every hash is computed here from what is served: the keys, the templates' bytes and the
    /// installer file, so the manifest always matches the profile and the download.
    /// </summary>
    private static ScreenAgentInstallManifest Manifest(ScreenAgentProfileSettings profile, SupportSettings settings, HttpRequest request)
    {
        var installer = InstallerFile(settings);
        using var stream = File.OpenRead(installer);
        return new ScreenAgentInstallManifest(
            profile.ProfileName,
            $"{request.Scheme}://{request.Host}{InstallerPath}",
            Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
            new FileInfo(installer).Length,
            profile.SignerThumbprint,
            profile.ProductVersion,
            profile.ProductCode,
            profile.UpgradeCode,
            Sha256(profile.AccessKeyId),
            Sha256(profile.AccessKeySecret),
            profile.RegionType,
            profile.ResolveUser,
            profile.FramePerSecond,
            profile.ResolutionLevel,
            profile.LoadCertificates,
            profile.Statistics,
            profile.InstallPath,
            profile.ConnectivityHosts,
            profile.UdpPorts,
            profile.LocalPort,
            profile.IniTemplate is null ? null : Sha256(profile.IniTemplate),
            profile.JsonTemplate is null ? null : Sha256(profile.JsonTemplate));
    }

    private static string InstallerFile(SupportSettings settings) =>
        Path.Combine(AppContext.BaseDirectory, settings.ScreenAgentInstaller);

    private static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private static async Task StoreAsync(string dataDirectory, Guid sessionId, string fileName, object value)
    {
        var folder = Directory.CreateDirectory(Path.Combine(dataDirectory, "support", sessionId.ToString("N"))).FullName;
        await using var output = File.Create(Path.Combine(folder, fileName));
        await JsonSerializer.SerializeAsync(output, value, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
    }

    private static IResult Unauthorized() =>
        ServerApp.Error(401, "The support session is not valid or has expired. Start again.");

    private static IResult UnknownProfile() =>
        ServerApp.Error(404, "No approved ScreenAgent profile has that name.");
}
