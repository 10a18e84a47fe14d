using NetworkQualification.Client;
using NetworkQualification.Contracts;

namespace NetworkQualification.Tests.Client;

public class ScheduleBlocksTests
{
    private static readonly DateTimeOffset Day = new(2026, 12, 14, 0, 0, 0, TimeSpan.Zero);

    private static ScheduledShift Shift(double from, double to, string position = "Agent", string? color = "#BFDDE8") =>
        new(1, Day.AddHours(from), Day.AddHours(to), "Nations", position, color);

    [Fact]
    public void TouchingShiftsOfOneKindMergeAndOvernightShiftsAreClippedToTheDay()
    {
        var blocks = ScheduleBlocks.ForDay(
            [Shift(9, 12), Shift(12, 14, color: "#bfdde8"), Shift(11, 13, "Lead"), Shift(22, 30), Shift(-2, 6)],
            Day, Day.AddDays(1));

        Assert.Equal(
            [(0.0, 6.0, "Agent"), (9.0, 14.0, "Agent"), (11.0, 13.0, "Lead"), (22.0, 24.0, "Agent")],
            blocks.Select(block => ((block.Start - Day).TotalHours, (block.End - Day).TotalHours, block.Label)));
        // 0-6, 9-14 (the Lead block overlaps it) and 22-24.
        Assert.Equal(13, ScheduleBlocks.HoursScheduled(blocks));
    }
}
