using System.Globalization;
using System.Windows.Media;

namespace NetworkQualification.Client;

/// <summary>
/// Colour resolution for shift blocks. Blocks without a colour of their own
/// fall back to a stable colour derived from the schedule and position
/// names - the same shift always paints the same.
/// </summary>
internal static class ScheduleColors
{
    private static readonly uint[] Palette =
    [
        0xBFDDE8, 0xD8E9C5, 0xE5D5EE, 0xF4DFAC, 0xF2D2D1,
    ];

    /// <summary>The given #RRGGBB, or a stable palette pick when there is none.</summary>
    internal static uint Resolve(string schedule, string position, string? color)
    {
        // Only exactly "#RRGGBB" is accepted. Short, alpha or unprefixed forms fall back to the
        // palette.
        if (color is { Length: 7 } hex && hex[0] == '#'
            && uint.TryParse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out var rgb))
        {
            return rgb;
        }

        var hash = 0;
        var key = schedule + "|" + position;
        foreach (var character in key)
        {
            // Reducing at every step keeps the hash small, so it cannot overflow. It is also
            // stable across runs, so a given schedule and position always gets the same palette
            // entry.
            hash = (hash * 31 + character) % Palette.Length;
        }

        return Palette[hash];
    }

    internal static SolidColorBrush BrushOf(uint rgb)
    {
        var brush = new SolidColorBrush(Color.FromRgb(
            (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        // Freezing makes the brush immutable and usable across threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>Black or white ink, whichever reads against the fill.</summary>
    internal static Brush TextOn(uint rgb)
    {
        double Linear(byte channel)
        {
            var value = channel / 255.0;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        var luminance = 0.2126 * Linear((byte)(rgb >> 16))
                      + 0.7152 * Linear((byte)(rgb >> 8))
                      + 0.0722 * Linear((byte)rgb);
        // This compares relative luminance from linearised sRGB channels. Fills above 0.179 get
        // black ink and darker fills get white.
        return luminance > 0.179 ? Brushes.Black : Brushes.White;
    }
}
