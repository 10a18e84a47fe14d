/*
 * Builds a WPF week view: a header row of seven clickable day buttons with hour totals, then a
 * body grid scaled at 0.8 px per minute. The body's vertical span runs from the earliest block
 * start to the latest block end, rounded out to whole hours. Each day's column has hourly
 * gridlines and a lane grid, so blocks that overlap sit side by side. Placements are computed once
 * and shared by the range calculation and the lane layout.
 */
using System.Windows.Automation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

/// <summary>Renders a set of shift blocks as a week calendar.</summary>
internal static class ScheduleCalendar
{
    /// <summary>A block positioned on its day's column, in minutes past midnight.</summary>
    private sealed record Placement(ScheduleBlocks.Block Block, double Start, double End);

    private static Brush Ink => DesktopTheme.Brush("Ink");
    private static Brush Muted => DesktopTheme.Brush("Muted");
    private static Brush Gridline => DesktopTheme.Brush("Border");
    private static Brush Today => DesktopTheme.Brush("Today");

    internal static Grid BuildWeek(
        DateTime first,
        IReadOnlyList<ScheduledShift> shifts,
        Action<DateTime> openDay)
    {
        // Seven consecutive calendar days from the date part of first, with each day's midnight
        // start and next-midnight end; all three arrays are indexed alike.
        var dates = Enumerable.Range(0, 7).Select(i => first.AddDays(i).Date).ToArray();
        var starts = dates.Select(date => new DateTimeOffset(date)).ToArray();
        var ends = dates.Select(date => new DateTimeOffset(date.AddDays(1))).ToArray();
        // Per-day block lists from ScheduleBlocks.ForDay, indexed like dates and reused for header
        // hours and placement.
        var blocks = dates
            .Select((_, i) => ScheduleBlocks.ForDay(shifts, starts[i], ends[i]))
            .ToArray();
        // Column 0 is a 65 px gutter for hour labels; the seven star columns share the rest
        // equally.
        var layout = new Grid { MinWidth = 710 };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65.0) });
        foreach (var _ in dates)
        {
            layout.ColumnDefinitions.Add(new ColumnDefinition());
        }
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(61.0) });

        for (var i = 0; i < dates.Length; i++)
        {
            var date = dates[i];
            var hours = ScheduleBlocks.HoursScheduled(blocks[i]);
            var body = new StackPanel();
            body.Children.Add(new TextBlock
            {
                Text = date.ToString("ddd, MMM d"),
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Ink,
            });
            body.Children.Add(new TextBlock
            {
                Text = hours == 0 ? "No shifts" : $"{hours:0.##} h",
                FontSize = 12,
                Margin = new Thickness(0.0, 3.0, 0.0, 0.0),
                Foreground = Muted,
            });
            var header = new Button
            {
                Content = body,
                Margin = new Thickness(1.0, 0.0, 1.0, 5.0),
                Padding = new Thickness(6.0, 3.0, 6.0, 3.0),
                Background = date == DateTime.Today ? Today : DesktopTheme.Brush("Surface"),
                BorderBrush = Gridline,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = date == DateTime.Today ? $"Today, {date:D}" : date.ToString("D"),
            };
            AutomationProperties.SetName(
                header,
                $"{date:D}, {hours:0.##} hours scheduled");
            // date is declared inside the loop, so each button's handler opens its own day rather
            // than the last one.
            header.Click += (_, _) => openDay(date);
            Grid.SetColumn(header, i + 1);
            layout.Children.Add(header);
        }

        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var placements = blocks
            .Select((dayBlocks, i) => dayBlocks
                .Select(block =>
                {
                    var start = Minutes(block.Start, ends[i]);
                    var end = Minutes(block.End, ends[i]);
                    // A local time of day past this day's midnight wraps to a small value. For
                    // example, 22:00 to 02:00 next day gives start 1320 and end 120. The end is
                    // then rebuilt from the duration, 1320 + 240, and capped at 1440.
                    if (end <= start)
                    {
                        end = Math.Min(1440.0, start + (block.End - block.Start).TotalMinutes);
                    }

                    return new Placement(block, start, end);
                })
                .OrderBy(block => block.Start)
                .ToArray())
            .ToArray();
        var placed = placements.SelectMany(day => day).ToArray();
        // Rounds the range out to whole hours: an earliest start of 08:15 (495) floors to 480. An
        // empty week falls back to 09:00 (540).
        var dayStart = placed.Length == 0 ? 540.0 : Math.Floor(placed.Min(block => block.Start) / 60.0) * 60.0;
        // A latest end of 16:40 (1000) ceils to 1020 (17:00), which is also the empty-week
        // default.
        var dayEnd = placed.Length == 0 ? 1020.0 : Math.Ceiling(placed.Max(block => block.End) / 60.0) * 60.0;
        // 0.8 px per minute plus 14 px so the last hour label fits: 480 to 1020 gives 540 × 0.8 +
        // 14 = 446.
        var calendarBody = new Grid
        {
            Height = (dayEnd - dayStart) * 0.8 + 14.0,
            ClipToBounds = true,
        };
        // Copying the header's column widths keeps the body columns aligned under their day
        // buttons.
        foreach (var definition in layout.ColumnDefinitions)
        {
            calendarBody.ColumnDefinitions.Add(new ColumnDefinition { Width = definition.Width });
        }
        Grid.SetRow(calendarBody, 1);
        Grid.SetColumnSpan(calendarBody, dates.Length + 1);
        layout.Children.Add(calendarBody);
        for (var i = 0; i < dates.Length; i++)
        {
            // These backgrounds must be the first children, because Children[i] below assumes
            // index i is day i's border. They also render beneath the lines and blocks added
            // later.
            calendarBody.Children.Add(new Border
            {
                BorderBrush = Gridline,
                BorderThickness = new Thickness(1.0, 0.0, i == dates.Length - 1 ? 1.0 : 0.0, 0.0),
                Background = dates[i] == DateTime.Today ? Today : DesktopTheme.Brush("Surface"),
            });
            Grid.SetColumn(calendarBody.Children[i], i + 1);
        }

        // Draws one line per hour including dayEnd itself. The label sits in the gutter column,
        // and dates[0].AddMinutes is used only to format the time of day.
        for (var minute = dayStart; minute <= dayEnd; minute += 60.0)
        {
            var offset = (minute - dayStart) * 0.8;
            var line = new Border
            {
                Margin = new Thickness(0.0, offset, 0.0, 0.0),
                Height = 1.0,
                Background = Gridline,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
            };
            Grid.SetColumn(line, 1);
            Grid.SetColumnSpan(line, dates.Length);
            calendarBody.Children.Add(line);
            calendarBody.Children.Add(new TextBlock
            {
                Text = dates[0].AddMinutes(minute).ToString("t"),
                Foreground = Muted,
                FontSize = 11,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0.0, offset, 8.0, 0.0),
                VerticalAlignment = VerticalAlignment.Top,
            });
        }

        for (var day = 0; day < dates.Length; day++)
        {
            // Greedy lane packing over blocks sorted by start: each block takes the first lane
            // whose last end is at or before its start, otherwise it opens a new lane. For
            // example, 9–12 takes lane 0 and 10–11 opens lane 1. A 12–13 block then reuses lane 0,
            // since 720 <= 720.
            List<double> laneEnds = [];
            var lanes = new Grid();
            Grid.SetColumn(lanes, day + 1);
            foreach (var block in placements[day])
            {
                var lane = laneEnds.FindIndex(end => end <= block.Start);
                if (lane < 0)
                {
                    lane = laneEnds.Count;
                    laneEnds.Add(block.End);
                    lanes.ColumnDefinitions.Add(new ColumnDefinition());
                }
                else
                {
                    laneEnds[lane] = block.End;
                }

                var height = (block.End - block.Start) * 0.8;
                var control = CreateBlock(block.Block, height);
                // Top offset is measured from dayStart at the same 0.8 scale. The 1 px offset and
                // CreateBlock's 2 px shorter height leave a gap between touching blocks.
                control.Margin = new Thickness(3.0, (block.Start - dayStart) * 0.8 + 1.0, 3.0, 0.0);
                Grid.SetColumn(control, lane);
                lanes.Children.Add(control);
            }

            calendarBody.Children.Add(lanes);
        }

        return layout;
    }

    /// <summary>Minutes past local midnight; the day's own end counts as 1440.</summary>
    private static double Minutes(DateTimeOffset time, DateTimeOffset dayEnd)
    {
        // Midnight at the day's own end would read as time of day 0, so it is mapped to 1440 to
        // keep end after start.
        if (time == dayEnd)
        {
            return 1440.0;
        }

        return time.ToLocalTime().TimeOfDay.TotalMinutes;
    }

    private static Border CreateBlock(ScheduleBlocks.Block block, double height)
    {
        // The block's own #RRGGBB colour if valid, else a palette colour hashed from schedule and
        // position. The ink colour is then black or white by luminance.
        var color = ScheduleColors.Resolve(block.Schedule, block.Position, block.Color);
        var brush = ScheduleColors.BrushOf(color);
        var title = string.IsNullOrEmpty(block.Position) ? block.Schedule : $"{block.Position}  |  {block.Schedule}";
        var time = $"{block.Start.ToLocalTime():t} - {block.End.ToLocalTime():t}";
        var tooltip = $"{title}\n{time}";
        var ink = ScheduleColors.TextOn(color);
        var content = new StackPanel();
        // Text is shown only if it fits. Under 17 px (a 20-minute block is 16 px) the block has no
        // text. From 17 px it shows the label, and from 43 px (about 54 minutes) the time range
        // too.
        if (height >= 17.0)
        {
            content.Children.Add(new TextBlock
            {
                Text = block.Label,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ink,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            if (height >= 43.0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = time,
                    Foreground = ink,
                    FontSize = 10,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }
        }
        var border = new Border
        {
            Height = Math.Max(1.0, height - 2.0),
            Padding = height >= 17.0 ? new Thickness(5.0, 1.0, 4.0, 0.0) : new Thickness(0.0),
            Background = brush,
            CornerRadius = new CornerRadius(3.0),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = tooltip,
            Child = content,
            Focusable = true,
        };
        // Screen readers get title and time, the same content as the tooltip.
        AutomationProperties.SetName(border, $"{title}, {time}");
        return border;
    }
}
