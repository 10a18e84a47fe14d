using System.Buffers.Binary;
using System.Security.Cryptography;

namespace NetworkQualification.Contracts;

/// <summary>Represents one authenticated fixed-size UDP probe datagram.</summary>
/// <param name="SessionId">The server-issued session identifier carried in the probe header.</param>
/// <param name="Sequence">The monotonic packet sequence number.</param>
/// <param name="ClientTimestamp">The sender's monotonic clock value when the request was sent.</param>
public readonly record struct UdpProbePacket(Guid SessionId, uint Sequence, long ClientTimestamp);

/// <summary>Defines the authenticated fixed-size UDP probe datagram protocol.</summary>
public static class UdpProbeProtocol
{
    private const uint Magic = 0x534E5131; // "SNQ1"
    private const byte RequestType = 1;
    private const byte ResponseType = 2;
    private const int AuthenticationOffset = 36;
    private const int AuthenticationLength = 16;

    /// <summary>Gets the minimum number of bytes required to contain and authenticate the probe header.</summary>
    public const int HeaderLength = 52;

    /// <summary>Builds a random client request that carries the server-issued unpredictable session identifier.</summary>
    /// <param name="sessionId">The server-issued session identifier supplied by the register stream.</param>
    /// <param name="sequence">The monotonic packet sequence number.</param>
    /// <param name="clientTimestamp">The sender's monotonic clock value in ticks.</param>
    /// <param name="packetSize">The requested total datagram size.</param>
    /// <param name="secret">The shared authentication secret.</param>
    /// <returns>The bounded request datagram.</returns>
    public static byte[] CreateRequest(Guid sessionId, uint sequence, long clientTimestamp, int packetSize, ReadOnlySpan<byte> secret)
    {
        // Requests shorter than the header are padded up to it, so even a packetSize of 0 yields a
        // 52-byte datagram that still carries the full header and tag.
        var packet = new byte[Math.Max(packetSize, HeaderLength)];
        // Only the payload after the header is randomised; the header bytes are overwritten next
        // and the tag slot is filled by Sign.
        RandomNumberGenerator.Fill(packet.AsSpan(HeaderLength));
        WriteHeader(packet, RequestType, sessionId, sequence, clientTimestamp);
        // Signing must come last because the tag covers every byte, including the random padding
        // and the header just written.
        Sign(packet, secret);
        return packet;
    }

    /// <summary>Builds an authenticated response for a valid request.</summary>
    /// <param name="request">The authenticated request datagram.</param>
    /// <param name="secret">The shared authentication secret.</param>
    /// <returns>The response datagram preserving the request size, identity, sequence and timestamp.</returns>
    public static byte[] CreateResponse(ReadOnlySpan<byte> request, ReadOnlySpan<byte> secret)
    {
        // The response copies the request byte for byte, so its size, session, sequence and
        // timestamp match the request; only the type byte and the tag change.
        var response = request.ToArray();
        response[4] = ResponseType;
        // The old request tag is cleared here, but ComputeAuthenticationTag also zeroes this slot
        // in its own copy, so the new tag does not depend on the old one.
        response.AsSpan(AuthenticationOffset, AuthenticationLength).Clear();
        Sign(response, secret);
        return response;
    }

    /// <summary>Attempts to authenticate and decode a client request.</summary>
    /// <param name="datagram">The received datagram.</param>
    /// <param name="secret">The shared authentication secret.</param>
    /// <param name="packet">The decoded packet on success.</param>
    /// <returns><see langword="true"/> when the datagram is a valid authenticated request.</returns>
    public static bool TryValidateRequest(ReadOnlySpan<byte> datagram, ReadOnlySpan<byte> secret, out UdpProbePacket packet)
        => TryValidate(datagram, RequestType, secret, out packet);

    /// <summary>Attempts to authenticate and decode a server response.</summary>
    /// <param name="datagram">The received datagram.</param>
    /// <param name="secret">The shared authentication secret.</param>
    /// <param name="packet">The decoded packet on success.</param>
    /// <returns><see langword="true"/> when the datagram is a valid authenticated response.</returns>
    public static bool TryValidateResponse(ReadOnlySpan<byte> datagram, ReadOnlySpan<byte> secret, out UdpProbePacket packet)
        => TryValidate(datagram, ResponseType, secret, out packet);

    /// <summary>Lets the receiver locate the candidate server issuance without authenticating the datagram.</summary>
    /// <param name="datagram">The received datagram.</param>
    /// <param name="sessionId">The claimed session identifier, if the datagram is structurally bounded.</param>
    /// <returns><see langword="true"/> when the datagram has the bounded request structure.</returns>
    public static bool TryReadSessionId(ReadOnlySpan<byte> datagram, out Guid sessionId)
    {
        // This checks only the length and the magic value, not the type byte or the tag, so the
        // session identifier it returns is unauthenticated.
        if (datagram.Length < HeaderLength || BinaryPrimitives.ReadUInt32BigEndian(datagram) != Magic)
        {
            sessionId = Guid.Empty;
            return false;
        }

        // The identifier occupies bytes 8 to 23; AuthenticationLength is reused here only because
        // a Guid is also 16 bytes long.
        sessionId = new Guid(datagram.Slice(8, AuthenticationLength));
        return true;
    }

    private static void WriteHeader(Span<byte> packet, byte type, Guid sessionId, uint sequence, long clientTimestamp)
    {
        BinaryPrimitives.WriteUInt32BigEndian(packet, Magic);
        packet[4] = type;
        // The slice is exactly 16 bytes, which is the size of a Guid, so the write cannot fail and
        // its result is discarded.
        _ = sessionId.TryWriteBytes(packet.Slice(8, AuthenticationLength));
        // Layout: 0-3 magic, 4 type, 5-7 left as written, 8-23 session, 24-27 sequence, 28-35
        // timestamp, 36-51 tag, then payload.
        BinaryPrimitives.WriteUInt32BigEndian(packet.Slice(24, 4), sequence);
        BinaryPrimitives.WriteInt64BigEndian(packet.Slice(28, 8), clientTimestamp);
    }

    private static bool TryValidate(ReadOnlySpan<byte> datagram, byte expectedType, ReadOnlySpan<byte> secret, out UdpProbePacket packet)
    {
        packet = default;
        // Cheap structural checks run before the HMAC, so short or foreign datagrams are rejected
        // without hashing.
        if (datagram.Length < HeaderLength
            || BinaryPrimitives.ReadUInt32BigEndian(datagram) != Magic
            || datagram[4] != expectedType)
        {
            return false;
        }

        var expected = ComputeAuthenticationTag(datagram, secret);
        // The comparison runs in fixed time, so its duration does not reveal how many leading tag
        // bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(expected, datagram.Slice(AuthenticationOffset, AuthenticationLength)))
        {
            return false;
        }

        // Fields are decoded only after the tag matches, so the returned packet is never built
        // from unauthenticated bytes.
        packet = new UdpProbePacket(
            new Guid(datagram.Slice(8, AuthenticationLength)),
            BinaryPrimitives.ReadUInt32BigEndian(datagram.Slice(24, 4)),
            BinaryPrimitives.ReadInt64BigEndian(datagram.Slice(28, 8)));
        return true;
    }

    private static void Sign(Span<byte> datagram, ReadOnlySpan<byte> secret)
    {
        var tag = ComputeAuthenticationTag(datagram, secret);
        tag.CopyTo(datagram.Slice(AuthenticationOffset, AuthenticationLength));
    }

    private static byte[] ComputeAuthenticationTag(ReadOnlySpan<byte> datagram, ReadOnlySpan<byte> secret)
    {
        // A copy is hashed with the tag slot zeroed, so signing and verifying both hash the same
        // bytes whatever the slot currently holds.
        var signable = datagram.ToArray();
        signable.AsSpan(AuthenticationOffset, AuthenticationLength).Clear();
        // The 32-byte HMAC-SHA256 output is truncated to its first 16 bytes to fit the tag slot.
        return HMACSHA256.HashData(secret, signable)[..AuthenticationLength];
    }
}
