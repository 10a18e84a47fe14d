/*
 * Returns a new session's id, tokens, expiry, policy and optional UDP probe settings; Mode
 * defaults to NewHire.
 */
using System;

namespace NetworkQualification.Contracts;

public sealed record StartSessionResponse(
    Guid SessionId,
    string SessionToken,
    DateTimeOffset ExpiresAt,
    QualificationPolicy Policy,
    string UdpToken,
    UdpProbeConfiguration? UdpProbe,
    ScanMode Mode = ScanMode.NewHire);
