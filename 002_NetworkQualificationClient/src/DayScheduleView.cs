/*
 * Builds the view for one calendar day out of published shifts and local clock events. The
 * constructor keeps only shifts that overlap the day, sorts them, and feeds them into three
 * panels. ScheduleBlocks.ForDay supplies the timeline cards, with gap lines between them. Each
 * shift becomes one row in a collapsible details list. The clock events become a time-ordered list
 * that UpdateClockActivity can rebuild later. A size handler moves these panels between a stacked
 * single column and a two-column layout.
 */
using NetworkQualification.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NetworkQualification.Client;

internal sealed class DayScheduleView : Grid
{
    /// <summary>
    /// Width at which the two-column layout is entered; once wide, the layout only falls back below
    /// 710, so it does not flicker around the threshold.
    /// </summary>
    private const double TwoColumnWidth = 730;

    internal StackPanel Timeline { get; } = new();
    internal Expander Intervals { get; }
    internal StackPanel Activity { get; } = new();
    internal StackPanel IntervalRows { get; } = new();
    private readonly StackPanel _activityRows = new();
    private readonly DateTime _date;
    /// <summary>
    /// Null until the first ArrangeColumns call, so that first call always applies a layout.
    /// </summary>
    private bool? _wide;
    /// <summary>
    /// These brushes are read from the current theme each time an element is created; elements
    /// already built keep the brush they were given.
    /// </summary>
    private static Brush Ink => DesktopTheme.Brush("Ink");
    private static Brush Muted => DesktopTheme.Brush("Muted");
    private static Brush Rule => DesktopTheme.Brush("Border");

    internal DayScheduleView(DateTime date, IReadOnlyList<ScheduledShift>? shifts, IEnumerable<ClockPreviewEvent> activity)
    {
        // Start and end span [midnight, next midnight) of the date, built as DateTimeOffset from
        // the date's own DateTime kind.
        _date = date.Date;
        var start = new DateTimeOffset(_date);
        var end = new DateTimeOffset(_date.AddDays(1));
        // A shift is kept only if it overlaps the day and has positive length, so zero-length and
        // inverted shifts are dropped; sorting by start and then end gives a stable row order.
        var day = (shifts ?? Array.Empty<ScheduledShift>())
            .Where(shift => shift.Start < end && shift.End > start && shift.Start < shift.End)
            .OrderBy(shift => shift.Start).ThenBy(shift => shift.End)
            .ToArray();
        var blocks = ScheduleBlocks.ForDay(day, start, end);

        Timeline.Children.Add(Text("Day timeline", 16, FontWeights.SemiBold));
        // A null list and an empty list read differently: "Schedule not loaded" versus "No
        // published shifts"; otherwise the hours show with up to two decimals, e.g. "7.5 h
        // scheduled".
        Timeline.Children.Add(Text(blocks.Count == 0
            ? shifts == null ? "Schedule not loaded" : "No published shifts"
            : $"{ScheduleBlocks.HoursScheduled(blocks):0.##} h scheduled", 12, null, Muted, new Thickness(0, 4, 0, 10)));
        // The cursor holds the latest block end seen so far, and a gap line appears only when a
        // block starts after it; for example, 9:00–12:00 then 13:00–14:00 adds "1 hr unscheduled".
        DateTimeOffset? cursor = null;
        foreach (var block in blocks)
        {
            if (cursor is { } after && block.Start > after)
                Timeline.Children.Add(Text($"{FormatDuration(block.Start - after)} unscheduled  |  {Range(after, block.Start)}",
                    12, null, Muted, new Thickness(8, 1, 0, 9)));
            Timeline.Children.Add(TimelineBlock(block));
            // The cursor keeps the larger end, so a block nested inside an earlier, longer one
            // cannot pull it back and report a false gap.
            cursor = cursor is { } current && block.End <= current ? current : block.End;
        }

        foreach (var shift in day)
        {
            var colorValue = ScheduleColors.Resolve(shift.Schedule, shift.Position, shift.Color);
            var label = string.IsNullOrEmpty(shift.Position) ? shift.Schedule : shift.Position;
            // The row shows only the part of the shift inside this day, e.g. a 22:00–06:00 shift
            // ends at midnight here, while the tooltip keeps the full range.
            var from = shift.Start > start ? shift.Start : start;
            var until = shift.End < end ? shift.End : end;
            var row = DetailRow(Range(from, until), label, ScheduleColors.BrushOf(colorValue));
            row.ToolTip = $"{label}  |  {shift.Schedule}\n{Range(shift.Start, shift.End)}";
            IntervalRows.Children.Add(row);
        }
        if (day.Length == 0)
            IntervalRows.Children.Add(Text(shifts == null ? "Schedule not loaded" : "No published intervals",
                12, null, Muted));

        // The scroll viewer caps the list at 230 px and disables horizontal scrolling, so long
        // labels wrap instead.
        Intervals = new Expander
        {
            Header = Text($"Shift details  ({day.Length})", 16, FontWeights.SemiBold),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Content = new ScrollViewer
            {
                Content = IntervalRows, MaxHeight = 230, Margin = new Thickness(0, 7, 0, 0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            }
        };

        Activity.Children.Add(Text("Clock activity", 16, FontWeights.SemiBold));
        Activity.Children.Add(Text("Local preview", 12, null, Muted, new Thickness(0, 3, 0, 6)));
        Activity.Children.Add(_activityRows);
        UpdateClockActivity(activity);

        // The three columns are content, gutter and second content, and the three auto-height rows
        // hold whichever panels the current layout puts there.
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < 3; i++)
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Timeline.VerticalAlignment = Activity.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(Timeline);
        Children.Add(Intervals);
        Children.Add(Activity);
        ArrangeColumns(false);
        SizeChanged += (_, e) => ArrangeColumns(e.NewSize.Width >= TwoColumnWidth - (_wide == true ? 20 : 0));
    }

    internal void UpdateClockActivity(IEnumerable<ClockPreviewEvent> activity)
    {
        _activityRows.Children.Clear();
        // Only events whose local date equals this view's date are shown; the old rows are cleared
        // first, so repeated calls replace rather than append.
        foreach (var entry in activity.Where(entry => entry.At.ToLocalTime().Date == _date).OrderBy(entry => entry.At))
        {
            // A clock-out with a known elapsed time shows it as hh:mm:ss.
            var label = entry.IsClockIn ? "Clocked in"
                : entry.Elapsed is { } elapsed ? $"Clocked out  |  {FormatDuration(elapsed, true)}"
                : "Clocked out";
            _activityRows.Children.Add(DetailRow(entry.At.ToLocalTime().ToString("t"), label, null));
        }
        if (_activityRows.Children.Count == 0)
            _activityRows.Children.Add(Text("No clock activity", 12, null, Muted));
    }

    /// <summary>
    /// Narrow puts everything in column 0, with Timeline, Activity and Intervals as rows 0, 1 and 2
    /// and the details collapsed. Wide gives Timeline rows 0–1 in column 0 and puts Intervals and
    /// Activity in column 2, with the details expanded.
    /// </summary>
    private void ArrangeColumns(bool wide)
    {
        // Repeated size events with the same mode return here, so the Expander's state is only
        // reset when the mode actually changes.
        if (_wide == wide) return;
        _wide = wide;
        ColumnDefinitions[0].Width = new GridLength(wide ? 1.12 : 1, GridUnitType.Star);
        ColumnDefinitions[1].Width = new GridLength(wide ? 22 : 0);
        ColumnDefinitions[2].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        SetRowSpan(Timeline, wide ? 2 : 1);
        SetColumn(Intervals, wide ? 2 : 0); SetRow(Intervals, wide ? 0 : 2);
        SetColumn(Activity, wide ? 2 : 0); SetRow(Activity, 1);
        Activity.Margin = new Thickness(0, wide ? 16 : 10, 0, wide ? 0 : 16);
        Intervals.IsExpanded = wide;
    }

    private static Border TimelineBlock(ScheduleBlocks.Block block)
    {
        var colorValue = ScheduleColors.Resolve(block.Schedule, block.Position, block.Color);
        var foreground = ScheduleColors.TextOn(colorValue);
        var stack = new StackPanel();
        stack.Children.Add(Text(Range(block.Start, block.End), 16, FontWeights.SemiBold, foreground));
        stack.Children.Add(Text(block.Label, 13, FontWeights.SemiBold, foreground, new Thickness(0, 3, 0, 0)));
        // The schedule name is added as a third line only when a position is shown and differs
        // from it.
        if (!string.IsNullOrEmpty(block.Position) && block.Position != block.Schedule)
            stack.Children.Add(Text(block.Schedule, 12, null, foreground, new Thickness(0, 1, 0, 0)));
        return new Border
        {
            Child = stack,
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 0, 7),
            CornerRadius = new CornerRadius(5),
            Background = ScheduleColors.BrushOf(colorValue)
        };
    }

    /// <summary>
    /// The time sits in a fixed 116 px column so labels line up. A missing accent draws a
    /// transparent 3 px bar, which keeps rows aligned.
    /// </summary>
    private static Border DetailRow(string time, string label, Brush? accent)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(116) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(Text(time, 12, FontWeights.SemiBold));
        var labelText = Text(label, 12); SetColumn(labelText, 1); grid.Children.Add(labelText);
        return new Border
        {
            Background = DesktopTheme.Brush("Surface"),
            BorderBrush = accent ?? Brushes.Transparent,
            BorderThickness = new Thickness(3, 0, 0, 0),
            Child = new Border
            {
                Child = grid,
                Padding = new Thickness(7, 5, 6, 5),
                BorderBrush = Rule,
                BorderThickness = new Thickness(0, 0, 0, 1)
            }
        };
    }

    /// <summary>
    /// Defaults are Ink text, normal weight, wrapping and zero margin.
    /// </summary>
    private static TextBlock Text(
        string text, double size, FontWeight? weight = null, Brush? brush = null, Thickness? margin = null) =>
        new()
        {
            Text = text, FontSize = size,
            Foreground = brush ?? Ink, FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness()
        };

    private static string Range(DateTimeOffset start, DateTimeOffset end) =>
        $"{start.ToLocalTime():t} - {end.ToLocalTime():t}";

    /// <summary>
    /// With seconds, hours are total hours, so 26 h 5 m 3 s gives "26:05:03". Without seconds,
    /// anything under an hour shows at least "1 min", whole hours show as "2 hr", and seconds are
    /// dropped.
    /// </summary>
    private static string FormatDuration(TimeSpan value, bool includeSeconds = false)
    {
        if (includeSeconds) return $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}";
        var hours = (int)value.TotalHours;
        return hours == 0 ? $"{Math.Max(1, value.Minutes)} min" :
            value.Minutes == 0 ? $"{hours} hr" : $"{hours} hr {value.Minutes} min";
    }
}
