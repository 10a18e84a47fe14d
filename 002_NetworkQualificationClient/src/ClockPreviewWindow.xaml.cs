using System;

namespace NetworkQualification.Client;

/// <summary>
/// Elapsed is optional and defaults to null.
/// </summary>
internal sealed record ClockPreviewEvent(
    DateTimeOffset At,
    bool IsClockIn,
    TimeSpan? Elapsed = null);
