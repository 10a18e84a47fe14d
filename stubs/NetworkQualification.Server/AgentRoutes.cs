// Stand-in for the agent schedule server: agent sign-in with first-time activation, sign-out, and
// the agent's shifts for a requested range, from weekly times in the settings.
using System.Collections.Concurrent;
using NetworkQualification.Contracts;

namespace NetworkQualification.Server;

public sealed record AgentAccountSettings
{
    public string Email { get; init; } = "";
    public string DalvobexId { get; init; } = "";
    public string? Password { get; init; }
    public string? ActivationCode { get; init; }
}

/// <summary>A shift that repeats every week on Day, between Start and End local times.</summary>
public sealed record WeeklyShiftSettings
{
    public DayOfWeek Day { get; init; }
    public TimeSpan Start { get; init; }
    public TimeSpan End { get; init; }
    public string Schedule { get; init; } = "";
    public string Position { get; init; } = "";
    public string? Color { get; init; }
}

public sealed record AgentSettings
{
    public int SessionHours { get; init; } = 8;
    public List<AgentAccountSettings> Accounts { get; init; } = [];
    /// <summary>Weekly shifts by Dalvobex ID; null means the server has no schedule source at all.</summary>
    public Dictionary<string, List<WeeklyShiftSettings>>? Schedules { get; init; }
}

internal sealed class AgentSessions
{
    private const int FailuresPerMinute = 5;
    private readonly ConcurrentDictionary<string, AgentSession> _sessions = new();
    private readonly ConcurrentDictionary<string, List<DateTimeOffset>> _failures = new(StringComparer.OrdinalIgnoreCase);
    // Passwords set through activation replace the configured ones for this run.
    public ConcurrentDictionary<string, string> Passwords { get; } = new(StringComparer.OrdinalIgnoreCase);

    public AgentSession Add(AgentSession session) => _sessions[session.Token] = session;

    public bool Remove(string? token) => token is not null && _sessions.TryRemove(token, out _);

    public AgentSession? Find(string? token) =>
        token is not null && _sessions.TryGetValue(token, out var session) && session.ExpiresAt > DateTimeOffset.UtcNow
            ? session
            : null;

    /// <summary>True once an email has failed too often within the last minute.</summary>
    public bool Throttled(string email)
    {
        var failures = _failures.GetOrAdd(email, _ => []);
        lock (failures)
        {
            failures.RemoveAll(at => at < DateTimeOffset.UtcNow.AddMinutes(-1));
            return failures.Count >= FailuresPerMinute;
        }
    }

    public void Fail(string email)
    {
        var failures = _failures.GetOrAdd(email, _ => []);
        lock (failures) failures.Add(DateTimeOffset.UtcNow);
    }
}

internal static class AgentRoutes
{
    private const int MinimumPasswordLength = 15;

    public static void MapAgentRoutes(this WebApplication app)
    {
        app.MapPost("/api/v1/agent/sign-in", (AgentSignInRequest request, AgentSettings settings, AgentSessions sessions) =>
        {
            var email = request.Email?.Trim() ?? "";
            if (sessions.Throttled(email))
                return ServerApp.Error(429, "Too many sign-in attempts. Try again in a minute.");
            var account = settings.Accounts.FirstOrDefault(account =>
                string.Equals(account.Email, email, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(request.ActivationCode))
            {
                if (account?.ActivationCode is null || !ServerApp.SameToken(request.ActivationCode, account.ActivationCode))
                    return Failed(sessions, email);
                if ((request.Password ?? "").Length < MinimumPasswordLength)
                    return ServerApp.Error(400, $"The new password must have at least {MinimumPasswordLength} characters.");
                sessions.Passwords[account.Email] = request.Password!;
            }
            else if (account is null ||
                     (sessions.Passwords.GetValueOrDefault(account.Email) ?? account.Password) is not { } password ||
                     !ServerApp.SameToken(request.Password, password))
            {
                return Failed(sessions, email);
            }

            return Results.Ok(sessions.Add(new AgentSession(account.Email, account.DalvobexId, ServerApp.NewToken(),
                DateTimeOffset.UtcNow.AddHours(settings.SessionHours))));
        });

        app.MapPost("/api/v1/agent/sign-out", (HttpContext context, AgentSessions sessions) =>
            sessions.Remove(BearerToken(context)) ? Results.NoContent() : Unauthorized());

        app.MapGet("/api/v1/agent/schedule", (DateTimeOffset start, DateTimeOffset end, HttpContext context,
            AgentSettings settings, AgentSessions sessions) =>
        {
            if (sessions.Find(BearerToken(context)) is not { } session) return Unauthorized();
            if (end <= start) return ServerApp.Error(400, "The schedule range is empty.");
            if (settings.Schedules is null) return Results.Ok(new AgentSchedule("not_configured", []));
            if (!settings.Schedules.TryGetValue(session.DalvobexId, out var weekly))
                return Results.Ok(new AgentSchedule("not_linked", []));
            return Results.Ok(new AgentSchedule("ready", ShiftsBetween(weekly, start, end)));
        });
    }

    /// <summary>
    /// Lays the weekly shifts on each date of the range, in the offset the range was asked in; the
    /// day before is included so an overnight shift reaching into the range is kept.
    /// </summary>
    private static IReadOnlyList<ScheduledShift> ShiftsBetween(
        IReadOnlyList<WeeklyShiftSettings> weekly, DateTimeOffset start, DateTimeOffset end)
    {
        var shifts = new List<ScheduledShift>();
        for (var date = start.Date.AddDays(-1); date <= end.Date; date = date.AddDays(1))
        {
            for (var index = 0; index < weekly.Count; index++)
            {
                var shift = weekly[index];
                if (shift.Day != date.DayOfWeek) continue;
                var from = new DateTimeOffset(date + shift.Start, start.Offset);
                var to = new DateTimeOffset(date + shift.End, start.Offset);
                if (to <= from) to = to.AddDays(1);
                if (to > start && from < end)
                    shifts.Add(new ScheduledShift(DateOnly.FromDateTime(date).DayNumber * 100L + index, from, to,
                        shift.Schedule, shift.Position, shift.Color));
            }
        }
        return shifts;
    }

    private static IResult Failed(AgentSessions sessions, string email)
    {
        sessions.Fail(email);
        return ServerApp.Error(401, "Check your email, password, or setup code.");
    }

    private static string? BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.FirstOrDefault();
        return header?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? header["Bearer ".Length..] : null;
    }

    private static IResult Unauthorized() => ServerApp.Error(401, "Sign in again.");
}
