/*
 * Keeps a light/dark flag and pushes the matching brushes into a WPF resource dictionary.
 * Initialize reads the saved flag from the current user's registry and applies it. Toggle flips
 * the flag, reapplies it and writes it back. Brush gives code-built elements the brush for the
 * current mode. Registry failures never stop the theme from being applied.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace NetworkQualification.Client;

/// <summary>The desktop chrome's light/dark colors, published as Theme.*
/// resources and as the SystemColors brush keys of the given dictionary.
/// The choice is remembered per user in the registry.</summary>
internal static class DesktopTheme
{
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER holding the DarkMode value.
    /// </summary>
    private const string PreferenceKey = @"Software\Dalvobex\MissionControl";

    internal static bool IsDark { get; private set; }

    internal static void Initialize(ResourceDictionary resources)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PreferenceKey);
            // Only an int equal to 1 selects dark; a missing key, another value type or any other
            // number leaves light.
            IsDark = key?.GetValue("DarkMode") is int enabled && enabled == 1;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            // An unreadable profile keeps the light theme.
        }
        // Applied even after a failed read, so the resource keys are always populated.
        Apply(resources, IsDark);
    }

    internal static void Toggle(ResourceDictionary resources)
    {
        // The theme is applied before persisting, so the UI switches even if the write fails.
        IsDark = !IsDark;
        Apply(resources, IsDark);
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(PreferenceKey);
            // Stored as a DWORD 1 or 0, which Initialize reads back as an int.
            key?.SetValue("DarkMode", IsDark ? 1 : 0, RegistryValueKind.DWord);
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            // Keep the in-process toggle working even if the profile is read-only.
        }
    }

    /// <summary>
    /// Each name owns one light and one dark brush created once. An unknown name makes Brush and
    /// ForMode throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, (Brush Light, Brush Dark)> Palette =
        new(StringComparer.Ordinal)
        {
            ["Canvas"] = Pair(0xF7F5FA, 0x190F23),
            ["Surface"] = Pair(0xFFFFFF, 0x24172F),
            ["Field"] = Pair(0xFFFFFF, 0x20142A),
            ["Ink"] = Pair(0x24112E, 0xF0EAF3),
            ["Muted"] = Pair(0x665B70, 0xC1B2CC),
            ["Border"] = Pair(0xDDD5E5, 0x493953),
            ["FieldBorder"] = Pair(0xBDB3CC, 0x73627E),
            ["Neutral"] = Pair(0xE6E0EC, 0x392B45),
            ["Tint"] = Pair(0xF0EAF9, 0x352543),
            ["TintBorder"] = Pair(0xC6B0E5, 0x725B89),
            ["PurpleInk"] = Pair(0x6B3EA2, 0xD7BBFF),
            ["Warm"] = Pair(0xFFF0D2, 0x3B2D1D),
            ["WarmInk"] = Pair(0x68420C, 0xF8D487),
            ["WarmBorder"] = Pair(0xE1B85F, 0x8C6632),
            ["Danger"] = Pair(0xFFF1EF, 0x44252E),
            ["DangerInk"] = Pair(0x8B3430, 0xFFB3A8),
            ["DangerBorder"] = Pair(0xE3B8B2, 0x86535F),
            ["Today"] = Pair(0xFFF3F0, 0x402737),
            ["OnShift"] = Pair(0xE1F4E9, 0x17392E),
        };

    internal static Brush Brush(string name) => ForMode(name, IsDark);

    private static Brush ForMode(string name, bool dark) =>
        dark ? Palette[name].Dark : Palette[name].Light;

    /// <summary>
    /// Existing keys are overwritten in place, so dynamic resource references pick up the new
    /// brushes. Mapping the SystemColors keys lets controls that resolve them from this dictionary
    /// follow the theme too.
    /// </summary>
    internal static void Apply(ResourceDictionary resources, bool dark)
    {
        foreach (var name in Palette.Keys)
            resources[$"Theme.{name}"] = ForMode(name, dark);
        resources[SystemColors.WindowBrushKey] = ForMode("Field", dark);
        resources[SystemColors.WindowTextBrushKey] = ForMode("Ink", dark);
        resources[SystemColors.ControlBrushKey] = ForMode("Neutral", dark);
        resources[SystemColors.ControlTextBrushKey] = ForMode("Ink", dark);
        resources[SystemColors.GrayTextBrushKey] = ForMode("Muted", dark);
    }

    private static (Brush Light, Brush Dark) Pair(uint light, uint dark) =>
        (ScheduleColors.BrushOf(light), ScheduleColors.BrushOf(dark));
}
