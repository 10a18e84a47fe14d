// Stand-in for the qualification server: test sessions, latency probes, the speed-test transfers,
// the UDP echo listener and the evaluation of a submission.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using NetworkQualification.Contracts;

namespace NetworkQualification.Server;

public sealed record InvitationSettings
{
    public string Email { get; init; } = "";
    public string Token { get; init; } = "";
}

public sealed record QualificationSettings
{
    public int SessionMinutes { get; init; } = 60;
    public List<InvitationSettings> Invitations { get; init; } = [];
    public List<string> QuickCheckEmails { get; init; } = [];
    public Dictionary<string, QualificationPolicy> Policies { get; init; } = [];
    public UdpProbeConfiguration? Udp { get; init; }
}

internal sealed class TestSession(Guid id, string token, DateTimeOffset expiresAt, ScanMode mode,
    QualificationPolicy policy, byte[] udpSecret)
{
    public Guid Id { get; } = id;
    public string Token { get; } = token;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public ScanMode Mode { get; } = mode;
    public QualificationPolicy Policy { get; } = policy;
    public byte[] UdpSecret { get; } = udpSecret;
    // What the UDP listener saw for this session, guarded by the set itself.
    public HashSet<uint> UdpSequences { get; } = [];
    public List<long> UdpArrivals { get; } = [];
    public List<string> UdpSources { get; } = [];
}

internal sealed class QualificationSessions
{
    private readonly ConcurrentDictionary<Guid, TestSession> _sessions = new();

    public TestSession Add(TestSession session) => _sessions[session.Id] = session;

    public TestSession? Find(Guid id) => _sessions.GetValueOrDefault(id);

    /// <summary>The session named by the route, when the token matches it and it has not expired.</summary>
    public TestSession? Authorize(Guid id, HttpContext context) =>
        Find(id) is { } session &&
        session.ExpiresAt > DateTimeOffset.UtcNow &&
        ServerApp.SameToken(context.Request.Headers["X-Session-Token"].FirstOrDefault(), session.Token)
            ? session
            : null;
}

/// <summary>
/// Echoes authenticated UDP probes on the configured port and records, per session, which
/// sequences arrived, when, and from where.
/// </summary>
internal sealed class UdpProbeListener : BackgroundService
{
    private readonly UdpClient? _socket;
    private readonly QualificationSessions _sessions;

    public UdpProbeListener(QualificationSettings settings, QualificationSessions sessions)
    {
        _sessions = sessions;
        if (settings.Udp is { Enabled: true } udp)
            _socket = new UdpClient(new IPEndPoint(IPAddress.Parse(udp.Host), udp.Port));
    }

    /// <summary>The bound port, which differs from the setting when that asks for port 0.</summary>
    public int Port => ((IPEndPoint)_socket!.Client.LocalEndPoint!).Port;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_socket is null) return;
        using var socket = _socket;
        while (!stoppingToken.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await socket.ReceiveAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (SocketException)
            {
                // A peer's ICMP refusal surfaces here on some systems; the listener carries on.
                continue;
            }

            if (!UdpProbeProtocol.TryReadSessionId(datagram.Buffer, out var sessionId) ||
                _sessions.Find(sessionId) is not { } session ||
                session.ExpiresAt <= DateTimeOffset.UtcNow ||
                !UdpProbeProtocol.TryValidateRequest(datagram.Buffer, session.UdpSecret, out var packet))
                continue;

            lock (session.UdpSequences)
            {
                if (session.UdpSequences.Add(packet.Sequence))
                {
                    session.UdpArrivals.Add(Stopwatch.GetTimestamp());
                    var source = datagram.RemoteEndPoint.Address.ToString();
                    if (!session.UdpSources.Contains(source)) session.UdpSources.Add(source);
                }
            }
            await socket.SendAsync(UdpProbeProtocol.CreateResponse(datagram.Buffer, session.UdpSecret),
                datagram.RemoteEndPoint, stoppingToken);
        }
    }
}

internal static class QualificationRoutes
{
    public static void MapQualificationRoutes(this WebApplication app)
    {
        app.MapPost("/api/v1/sessions", (StartSessionRequest request, QualificationSettings settings,
            QualificationSessions sessions, UdpProbeListener udp) =>
        {
            if (!MailAddress.TryCreate(request.CandidateEmail, out _))
                return ServerApp.Error(400, "Enter a valid email address.");
            var invited = settings.Invitations.Any(invitation =>
                string.Equals(invitation.Email, request.CandidateEmail.Trim(), StringComparison.OrdinalIgnoreCase) &&
                ServerApp.SameToken(request.InvitationToken?.Trim(), invitation.Token));
            var registered = settings.QuickCheckEmails.Contains(request.CandidateEmail.Trim(), StringComparer.OrdinalIgnoreCase);
            if (request.Mode == ScanMode.NewHire && !invited)
                return ServerApp.Error(403, "The invitation token is not valid for this email address.");
            if (request.Mode == ScanMode.QuickPreshift && !registered)
                return ServerApp.Error(403, "This email address is not registered for quick checks.");
            if (!settings.Policies.TryGetValue(request.Mode.ToString(), out var policy))
                return ServerApp.Error(400, "This scan type is not offered.");

            var session = sessions.Add(new TestSession(Guid.NewGuid(), ServerApp.NewToken(),
                DateTimeOffset.UtcNow.AddMinutes(settings.SessionMinutes), request.Mode, policy,
                RandomNumberGenerator.GetBytes(32)));
            return Results.Ok(new StartSessionResponse(
                session.Id,
                session.Token,
                session.ExpiresAt,
                policy,
                Convert.ToBase64String(session.UdpSecret),
                settings.Udp is { Enabled: true } probe ? probe with { Port = udp.Port } : null,
                session.Mode));
        });

        app.MapGet("/api/v1/sessions/{id:guid}/probe", (Guid id, HttpContext context, QualificationSessions sessions) =>
            sessions.Authorize(id, context) is null ? Unauthorized() : Results.NoContent());

        app.MapGet("/api/v1/sessions/{id:guid}/download", async (Guid id, long bytes, HttpContext context,
            QualificationSessions sessions) =>
        {
            if (sessions.Authorize(id, context) is not { } session)
                return Unauthorized();
            if (bytes < 0 || bytes > session.Policy.DownloadBytes)
                return ServerApp.Error(400, "The requested download size is outside the session's policy.");
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength = bytes;
            var buffer = RandomNumberGenerator.GetBytes(81920);
            for (var remaining = bytes; remaining > 0; remaining -= buffer.Length)
            {
                try
                {
                    await context.Response.Body.WriteAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)),
                        context.RequestAborted);
                }
                catch (OperationCanceledException)
                {
                    // The client stops reading when its measuring time runs out.
                    break;
                }
            }
            return Results.Empty;
        });

        app.MapPost("/api/v1/sessions/{id:guid}/upload", async (Guid id, HttpContext context, QualificationSessions sessions) =>
        {
            if (sessions.Authorize(id, context) is null)
                return Unauthorized();
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await context.Request.Body.ReadAsync(buffer, context.RequestAborted)) > 0)
                received += read;
            return Results.Ok(new { bytes = received });
        });

        app.MapPost("/api/v1/sessions/{id:guid}/udp/complete", (Guid id, CompleteUdpProbeRequest request,
            HttpContext context, QualificationSessions sessions) =>
        {
            if (sessions.Authorize(id, context) is not { } session)
                return Unauthorized();
            lock (session.UdpSequences)
            {
                var received = session.UdpSequences.Count;
                return Results.Ok(new CompleteUdpProbeResponse(
                    received,
                    request.PacketsSent <= 0 ? 0 : Math.Clamp((request.PacketsSent - received) * 100.0 / request.PacketsSent, 0, 100),
                    ArrivalJitter(session.UdpArrivals),
                    session.UdpSources.ToArray(),
                    session.UdpSources.Count > 1));
            }
        });

        app.MapPost("/api/v1/sessions/{id:guid}/submissions", (Guid id, QualificationSubmission submission,
            HttpContext context, QualificationSessions sessions) =>
        {
            if (sessions.Authorize(id, context) is not { } session)
                return Unauthorized();
            if (submission.SessionId != session.Id)
                return ServerApp.Error(400, "The submission belongs to another session.");
            return Results.Ok(QualificationEvaluator.Evaluate(submission, session.Policy));
        });
    }

    /// <summary>
    /// Mean absolute change between consecutive inter-arrival gaps, in milliseconds: arrivals at 0,
    /// 20, 45 and 65 ms give gaps 20, 25, 20 and a jitter of 5.
    /// </summary>
    private static double ArrivalJitter(IReadOnlyList<long> arrivals)
    {
        var gaps = arrivals.Zip(arrivals.Skip(1), (first, second) => Stopwatch.GetElapsedTime(first, second).TotalMilliseconds).ToArray();
        return gaps.Length < 2 ? 0 : gaps.Zip(gaps.Skip(1), (first, second) => Math.Abs(second - first)).Average();
    }

    private static IResult Unauthorized() =>
        ServerApp.Error(401, "The test session is not valid or has expired. Start the test again.");
}
