/*
 * Defines connection categories and an immutable record of one machine's network environment, from
 * connection kind and active interface through optional VPN, proxy, DNS, gateway, remote-session
 * and virtual-machine details.
 */
using System.Collections.Generic;

namespace NetworkQualification.Contracts;

/// <summary>
/// Unknown is a connection the inspector could not classify; the evaluator sends it to review.
/// </summary>
public enum ConnectionKind
{
    /// <summary>
    /// As the first member, Unknown has the value zero, so a default or uninitialized
    /// ConnectionKind reads as Unknown.
    /// </summary>
    Unknown,
    Ethernet,
    WiFi,
    Mobile,
    Other,
}

public sealed record NetworkEnvironmentSnapshot(
    string WindowsVersion,
    string MachineName,
    ConnectionKind Connection,
    string InterfaceName,
    string InterfaceDescription,
    long InterfaceLinkSpeedMbps,
    bool VpnDetected,
    bool MobileAdapterDetected,
    string? TimeZoneId = null,
    int? UtcOffsetMinutes = null,
    string? RegionCode = null,
    string? CultureName = null,
    bool ProxyConfigured = false,
    string? ProxyDescription = null,
    IReadOnlyList<string>? VpnProfiles = null,
    IReadOnlyList<string>? DnsServers = null,
    IReadOnlyList<string>? DefaultGateways = null,
    bool RemoteSessionDetected = false,
    string? RemoteSessionType = null,
    bool VirtualMachineDetected = false,
    string? VirtualMachineEvidence = null);
