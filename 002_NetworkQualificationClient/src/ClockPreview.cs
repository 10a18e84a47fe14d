using System;

namespace NetworkQualification.Client;

/// <summary>
/// How the clock header colours a running preview: only a fresh ready schedule can say Scheduled or
/// OffShift; anything else stays Unverified.
/// </summary>
internal enum ClockScheduleStatus { Unverified, Scheduled, OffShift }

/// <summary>
/// Elapsed is optional and defaults to null.
/// </summary>
internal sealed record ClockPreviewEvent(
    DateTimeOffset At,
    bool IsClockIn,
    TimeSpan? Elapsed = null);
