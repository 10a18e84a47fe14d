/*
 * Queries the Windows sound-device WMI class and turns each named device into an
 * AudioDeviceSnapshot with a transport label and a headset guess, then merges identical rows and
 * counts them. On other platforms, or when the query throws a management or access exception, it
 * returns an empty list. Results are sorted by transport, then name.
 */
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

[SupportedOSPlatform("windows")]
public static class AudioDeviceInspector
{
    /// <summary>
    /// Matched as case-insensitive substrings of the device name only, so "Wireless Headset" or
    /// "AirPods Pro" both count; manufacturer is never checked.
    /// </summary>
    private static readonly string[] HeadsetTerms =
    [
        "headset",
        "headphone",
        "earphone",
        "earbud",
        "airpods"
    ];

    public static IReadOnlyList<AudioDeviceSnapshot> Capture()
    {
        // The attribute only marks the class for analysis, so this runtime check returns an empty
        // list before any WMI type is touched off Windows.
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID, Manufacturer, Status FROM Win32_SoundDevice");
            using var collection = searcher.Get();
            var devices = new List<AudioDeviceSnapshot>();
            foreach (ManagementObject device in collection)
            {
                using (device)
                {
                    var name = Read(device, "Name");
                    // Devices without a usable name are dropped, since the name is a grouping key
                    // and IsLikelyHeadset needs a non-null string.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    var deviceId = Read(device, "PNPDeviceID");
                    var manufacturer = Read(device, "Manufacturer");
                    // Each row starts with an endpoint count of 1, which the grouping below
                    // replaces with the group size.
                    devices.Add(new AudioDeviceSnapshot(
                        name,
                        ClassifyTransport(deviceId, name, manufacturer),
                        manufacturer,
                        Read(device, "Status"),
                        IsLikelyHeadset(name),
                        1));
                }
            }

            // Merge hardware-identical duplicates. A Bluetooth or USB headset
            // reports the same name, transport, manufacturer and status once
            // per endpoint function. Keep one row and count how many endpoints
            // it stands for.
            return devices
                .GroupBy(device => new
                {
                    device.Name,
                    device.Transport,
                    device.Manufacturer,
                    device.Status,
                    device.LikelyHeadset
                })
                .Select(group => new AudioDeviceSnapshot(
                    group.Key.Name,
                    group.Key.Transport,
                    group.Key.Manufacturer,
                    group.Key.Status,
                    group.Key.LikelyHeadset,
                    group.Count()))
                .OrderBy(device => device.Transport)
                .ThenBy(device => device.Name)
                .ToArray();
        }
        catch (ManagementException)
        {
            // Failures yield the same empty list as a machine with no devices, so callers see no
            // difference.
            return [];
        }
        catch (UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins. For example, a name "USB Bluetooth
    /// Adapter" with a BTHENUM id returns "USB", because the USB test runs first.
    /// </summary>
    internal static string ClassifyTransport(
        string? deviceId,
        string name,
        string? manufacturer = null)
    {
        // A null id becomes empty, so every prefix test fails and only the name-and-manufacturer
        // text can decide.
        var id = deviceId?.Trim() ?? string.Empty;
        var fingerprint = $"{name} {manufacturer}";

        if (id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
            || fingerprint.Contains("USB", StringComparison.OrdinalIgnoreCase))
        {
            return "USB";
        }

        if (id.StartsWith("BTH", StringComparison.OrdinalIgnoreCase)
            || fingerprint.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase))
        {
            return "Bluetooth";
        }

        // Integrated is chosen only by id prefix, never by name text.
        if (id.StartsWith(@"HDAUDIO\", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith(@"INTELAUDIO\", StringComparison.OrdinalIgnoreCase))
        {
            return "Integrated";
        }

        if (id.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith(@"SWD\", StringComparison.OrdinalIgnoreCase)
            || fingerprint.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
        {
            return "Virtual";
        }

        return "Other";
    }

    internal static bool IsLikelyHeadset(string name)
    {
        return HeadsetTerms.Any(term => name.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private static string? Read(ManagementBaseObject device, string propertyName)
    {
        // Missing or whitespace-only properties become null, so absent and blank values look
        // alike.
        var value = device[propertyName]?.ToString()?.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
