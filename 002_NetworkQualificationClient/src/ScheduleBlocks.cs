using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

/// Folds shifts into the day-by-day blocks of the schedule view. Shifts with
/// the same schedule, position and color that overlap or touch merge into one
/// block; a shift spanning several days shows on each, clipped to that day.
internal static class ScheduleBlocks
{
    internal sealed record Block(
        DateTimeOffset Start,
        DateTimeOffset End,
        string Schedule,
        string Position,
        string Color)
    {
        // What the block is named on this day: its position when there is one,
        // else the schedule booking it.
        public string Label => string.IsNullOrEmpty(Position) ? Schedule : Position;
    }

    internal static IReadOnlyList<Block> ForDay(
        IEnumerable<ScheduledShift> shifts, DateTimeOffset dayStart, DateTimeOffset dayEnd)
    {
        var result = new List<Block>();
        // Shifts that only touch the day's edges or have no positive length are left out; color is
        // grouped without regard to case.
        var grouped = shifts
            .Where(shift => shift.End > dayStart && shift.Start < dayEnd && shift.End > shift.Start)
            .GroupBy(shift => (shift.Schedule, shift.Position, Color: shift.Color?.ToUpperInvariant()));
        foreach (var group in grouped)
        {
            Block? open = null;
            // Within a group, shifts sorted by start merge while the next starts at or before the
            // open block's end; 9:00-12:00 and 12:00-14:00 become 9:00-14:00.
            foreach (var shift in group.OrderBy(shift => shift.Start))
            {
                // Clipped to the day, so an overnight shift 22:00-06:00 shows as 22:00-24:00 on
                // one day and 00:00-06:00 on the next.
                var start = shift.Start > dayStart ? shift.Start : dayStart;
                var end = shift.End < dayEnd ? shift.End : dayEnd;
                if (open is not null && start <= open.End)
                {
                    if (end > open.End) open = open with { End = end };
                }
                else
                {
                    if (open is not null) result.Add(open);
                    open = new Block(start, end, group.Key.Schedule, group.Key.Position, group.Key.Color);
                }
            }
            if (open is not null) result.Add(open);
        }
        // Blocks of different groups may overlap; the result is ordered by start for
        // HoursScheduled.
        return result.OrderBy(block => block.Start).ThenBy(block => block.End).ToArray();
    }

    // Hours covered by a day's blocks, counting overlaps once.
    internal static double HoursScheduled(IReadOnlyList<Block> blocks)
    {
        // Assumes blocks sorted by start; end tracks the furthest end counted so far.
        var end = DateTimeOffset.MinValue;
        var hours = 0.0;
        foreach (var block in blocks)
        {
            // Only the part after what is already counted adds hours: 9-12 then 11-13 adds 3 + 1 =
            // 4.
            var from = block.Start > end ? block.Start : end;
            if (block.End <= from) continue;
            hours += (block.End - from).TotalHours;
            // Safe to set rather than take a maximum, since blocks ending at or before "from" were
            // skipped.
            end = block.End;
        }
        return hours;
    }
}
