/*
 * Immutable records carry an agent's sign-in credentials, the session token with its expiry, and a
 * schedule status with its shifts.
 */
namespace NetworkQualification.Contracts;

/// <summary>
/// ActivationCode may be omitted, in which case it is null.
/// </summary>
public sealed record AgentSignInRequest(string Email, string Password, string? ActivationCode = null);

public sealed record AgentSession(
    string Email,
    string DalvobexId,
    string Token,
    DateTimeOffset ExpiresAt);

public sealed record ScheduledShift(
    long Id,
    DateTimeOffset Start,
    DateTimeOffset End,
    string Schedule,
    string Position,
    string? Color = null,
    long? ScheduleId = null);

public sealed record AgentSchedule(
    string Status,
    IReadOnlyList<ScheduledShift> Shifts);
