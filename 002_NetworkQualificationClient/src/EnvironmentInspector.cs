/*
 * Captures a snapshot of the machine's network and session environment through a single call to
 * Capture. Active interfaces are those that are up, not loopback, and have at least one gateway.
 * These are ranked to pick one primary connection and scanned by keyword for VPN and mobile use.
 * Separate helpers read VPN phonebook files, proxy settings from the registry and environment
 * variables, the computer-system manufacturer and model over WMI, and a remote-session system
 * metric. Each helper catches its own expected failures and returns an empty or negative result,
 * so one unreadable source does not stop the capture.
 */
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using NetworkQualification.Contracts;

namespace NetworkQualification.Client;

public static class EnvironmentInspector
{
    /// <summary>
    /// Matched case-insensitively as substrings of interface names and descriptions, both for live
    /// VPN detection and for listing VPN profiles.
    /// </summary>
    private static readonly string[] VpnTerms =
    [
        "vpn", "tunnel", "wireguard", "openvpn", "tailscale", "tap", "fortinet", "globalprotect"
    ];

    /// <summary>
    /// Any active interface matching one of these marks the whole connection as Mobile, whatever
    /// the primary interface's type is.
    /// </summary>
    private static readonly string[] MobileTerms =
    [
        "mobile", "cellular", "wwan", "hotspot", "lte", "5g"
    ];

    public static NetworkEnvironmentSnapshot Capture()
    {
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        // Requiring a gateway leaves out adapters that are up but have no configured gateway.
        var activeNetworks = interfaces.Where(network =>
                network.OperationalStatus == OperationalStatus.Up &&
                network.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                network.GetIPProperties().GatewayAddresses.Count > 0)
            .ToArray();
        // Wired types rank 0, Wi-Fi 1 and everything else 2; ties go to the higher reported speed.
        // For example, a 1 Gbit/s Wi-Fi adapter still loses to a 100 Mbit/s Ethernet one. The
        // result is null when no interface is active.
        var activeNetwork = activeNetworks
            .OrderBy(network => ConnectionPriority(network.NetworkInterfaceType))
            .ThenByDescending(network => network.Speed)
            .FirstOrDefault();
        // Checks only active interfaces; FindVpnProfiles also looks at interfaces that are down.
        var vpnDetected = activeNetworks.Any(network =>
            network.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel ||
            ContainsAny(network.Name, VpnTerms) || ContainsAny(network.Description, VpnTerms));
        var mobileHotspotDetected = activeNetworks.Any(network =>
            ContainsAny(network.Name, MobileTerms) || ContainsAny(network.Description, MobileTerms));
        var vpnProfiles = FindVpnProfiles(interfaces);
        var (proxyConfigured, proxyDetail) = FindProxyConfiguration();
        var (virtualMachineDetected, virtualMachineDetail) = FindVirtualMachine();
        var remoteSessionDetected = IsRemoteSession();
        // A single timestamp is used for the UTC offset, so the offset follows daylight saving at
        // capture time.
        var now = DateTimeOffset.Now;
        return new NetworkEnvironmentSnapshot(
            WindowsVersion: Environment.OSVersion.VersionString,
            MachineName: Environment.MachineName,
            Connection: Classify(activeNetwork?.NetworkInterfaceType, mobileHotspotDetected),
            InterfaceName: activeNetwork?.Name ?? "Unknown",
            InterfaceDescription: activeNetwork?.Description ?? "Unknown",
            InterfaceLinkSpeedMbps: Math.Max(0, (activeNetwork?.Speed ?? 0) / 1_000_000),
            VpnDetected: vpnDetected,
            MobileAdapterDetected: mobileHotspotDetected,
            TimeZoneId: TimeZoneInfo.Local.Id,
            UtcOffsetMinutes: (int)TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes,
            RegionCode: GetRegionCode(),
            CultureName: CultureInfo.CurrentCulture.Name,
            ProxyConfigured: proxyConfigured,
            ProxyDescription: proxyDetail,
            VpnProfiles: vpnProfiles,
            DnsServers: activeNetworks.SelectMany(GetDnsServers).Distinct(StringComparer.Ordinal).ToArray(),
            DefaultGateways: activeNetworks.SelectMany(GetDefaultGateways).Distinct(StringComparer.Ordinal).ToArray(),
            RemoteSessionDetected: remoteSessionDetected,
            RemoteSessionType: remoteSessionDetected ? GetRemoteSessionType() : null,
            VirtualMachineDetected: virtualMachineDetected,
            VirtualMachineEvidence: virtualMachineDetail);
    }

    /// <summary>
    /// Collects VPN names from matching interfaces in any state, plus the section headers of the
    /// per-user and all-users phonebook files.
    /// </summary>
    private static IReadOnlyList<string> FindVpnProfiles(IReadOnlyList<NetworkInterface> interfaces)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var network in interfaces.Where(network =>
                     network.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel ||
                     ContainsAny(network.Name, VpnTerms) || ContainsAny(network.Description, VpnTerms)))
            names.Add(network.Name);

        // Distinct removes a path that appears twice when both folder lookups resolve to the same
        // location.
        foreach (var phonebook in new[]
                 {
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk"),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk")
                 }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A missing or locked phonebook raises an IOException or an access error, and the
            // filter skips that file silently.
            try
            {
                foreach (var line in File.ReadLines(phonebook))
                {
                    var trimmed = line.Trim();
                    // A header such as "[Office]" yields "Office". The length of more than 2
                    // rejects "[]", and names are capped at 128 characters.
                    if (trimmed.Length is > 2 and <= 130 && trimmed[0] == '[' && trimmed[^1] == ']')
                        names.Add(trimmed[1..^1]);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // VPN profile enumeration is advisory.
            }
        }

        // The case-insensitive set counts names that differ only in case once; the result is
        // sorted and limited to 20.
        return names.Order(StringComparer.OrdinalIgnoreCase).Take(20).ToArray();
    }

    private static (bool Configured, string? Detail) FindProxyConfiguration()
    {
        var details = new List<string>();
        try
        {
            using var internetSettings = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
            // A missing key or value counts as 0, and any nonzero ProxyEnable counts as
            // configured. A value that cannot convert to an integer raises InvalidCastException,
            // which the filter catches.
            if (Convert.ToInt32(internetSettings?.GetValue("ProxyEnable") ?? 0, CultureInfo.InvariantCulture) != 0)
                details.Add("Windows Internet Settings");
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException or InvalidCastException)
        {
            // Unable to inspect this optional setting; no proxy is reported from it.
        }

        // Only the presence of these variables is reported, never their values.
        foreach (var name in new[] { "HTTPS_PROXY", "HTTP_PROXY", "ALL_PROXY" })
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)))
                details.Add(name);

        // Detail names each source, for example "Windows Internet Settings, HTTPS_PROXY".
        return details.Count == 0
            ? (false, null)
            : (true, string.Join(", ", details.Distinct(StringComparer.OrdinalIgnoreCase)));
    }

    private static (bool Detected, string? Detail) FindVirtualMachine()
    {
        try
        {
            // Only the first computer-system result is used, and detection rests on its
            // manufacturer and model text matching a known platform keyword.
            using var system = new ManagementObjectSearcher("SELECT Manufacturer, Model, HypervisorPresent FROM Win32_ComputerSystem");
            using var results = system.Get();
            var values = results.Cast<ManagementObject>().FirstOrDefault();
            var manufacturer = values?["Manufacturer"]?.ToString()?.Trim();
            var model = values?["Model"]?.ToString()?.Trim();
            var description = string.Join(" ", new[] { manufacturer, model }.Where(value => !string.IsNullOrWhiteSpace(value)));
            var knownVirtualPlatform = ContainsAny(description,
                ["virtual", "vmware", "virtualbox", "kvm", "qemu", "xen", "amazon ec2", "google compute"]);
            return knownVirtualPlatform
                ? (true, string.IsNullOrWhiteSpace(description) ? "Hypervisor reported by Windows" : description)
                : (false, null);
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or InvalidOperationException)
        {
            return (false, null);
        }
    }

    private static IEnumerable<string> GetDnsServers(NetworkInterface network)
    {
        try
        {
            // ToArray inside the try makes any failure while reading the addresses surface here,
            // where it can be caught.
            return network.GetIPProperties().DnsAddresses.Select(address => address.ToString()).ToArray();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }

    private static IEnumerable<string> GetDefaultGateways(NetworkInterface network)
    {
        try
        {
            return network.GetIPProperties().GatewayAddresses.Select(gateway => gateway.Address.ToString()).ToArray();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }

    private static string? GetRegionCode()
    {
        // A current region that cannot be resolved yields null rather than a code.
        try { return RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpperInvariant(); }
        catch (ArgumentException) { return null; }
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    private static bool IsRemoteSession()
    {
        // A nonzero result for this metric index is treated as a remote session.
        const int sessionMetric = 0x1000;
        return GetSystemMetrics(sessionMetric) != 0;
    }

    private static string GetRemoteSessionType()
    {
        // The session name serves as the type label; when it is missing or blank, a generic label
        // is used instead.
        var sessionName = Environment.GetEnvironmentVariable("SESSIONNAME");
        return string.IsNullOrWhiteSpace(sessionName) ? "Remote Windows session" : sessionName.Trim();
    }

    private static ConnectionKind Classify(NetworkInterfaceType? type, bool mobileDetected)
    {
        // A mobile keyword match overrides the interface type. A null type means no active
        // interface and gives Unknown, and any type that is neither wired nor Wi-Fi gives Other.
        if (mobileDetected)
            return ConnectionKind.Mobile;

        return type switch
        {
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or
                NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet
                => ConnectionKind.Ethernet,
            NetworkInterfaceType.Wireless80211 => ConnectionKind.WiFi,
            null => ConnectionKind.Unknown,
            _ => ConnectionKind.Other
        };
    }

    /// <summary>
    /// Uses the same wired set as Classify, so the ranking and the reported kind agree on what
    /// counts as Ethernet.
    /// </summary>
    private static int ConnectionPriority(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or
            NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => 0,
        NetworkInterfaceType.Wireless80211 => 1,
        _ => 2
    };

    /// <summary>
    /// For example, the description "WireGuard Tunnel" matches the term "wireguard" despite the
    /// different case.
    /// </summary>
    private static bool ContainsAny(string value, IEnumerable<string> terms)
        => terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
}
