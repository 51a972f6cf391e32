namespace Orbit.Transport.Protocol;

using System.Buffers.Binary;

/// <summary>Kind of a relay frame; the value is the first byte of the frame header.</summary>
public enum OrbitRelayFrameType : byte
{
    AuthHello = 1,
    AuthChallenge = 2,
    AuthResponse = 3,
    AuthAccepted = 4,
    Failure = 5,
    RelayData = 6,
    LocalClosed = 7,
    TicketRequest = 8,
    TicketGrant = 9,
    TicketDeny = 10,
    SessionOpen = 11,
    SessionOffer = 12,
    SessionRef = 13,
    PolicyPush = 14
}

/// <summary>One whole relay frame: its kind, the channel it belongs to (0 for the connection itself) and its payload.</summary>
public sealed class OrbitRelayFrame(OrbitRelayFrameType type, uint channelId, ReadOnlyMemory<byte> payload)
{
    public OrbitRelayFrameType Type { get; } = type;
    public uint ChannelId { get; } = channelId;
    public ReadOnlyMemory<byte> Payload { get; } = payload;
}

/// <summary>
/// Frame wire format: an 8-byte header (type, a zero byte, payload length as big-endian UInt16,
/// channel id as big-endian UInt32) followed by the payload. A frame is at most 64 * 1024 bytes.
/// </summary>
public static class OrbitRelayFrameCodec
{
    private const int HeaderLength = 8;
    private const int MaxFrameLength = 64 * 1024;

    public static byte[] Encode(OrbitRelayFrame frame)
    {
        if (frame.Payload.Length > MaxFrameLength - HeaderLength)
            throw new OrbitRelayProtocolException("RELAY_FRAME_TOO_LARGE");
        byte[] bytes = new byte[HeaderLength + frame.Payload.Length];
        bytes[0] = (byte)frame.Type;
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), (ushort)frame.Payload.Length);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), frame.ChannelId);
        frame.Payload.Span.CopyTo(bytes.AsSpan(HeaderLength));
        return bytes;
    }

    /// <summary>
    /// The payload is copied, so the caller may reuse <paramref name="bytes"/> afterwards.
    /// </summary>
    public static OrbitRelayFrame Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > MaxFrameLength)
            throw new OrbitRelayProtocolException("RELAY_FRAME_TOO_LARGE");
        // The length field must account for exactly the bytes after the header.
        if (bytes.Length < HeaderLength || bytes[1] != 0
            || BinaryPrimitives.ReadUInt16BigEndian(bytes[2..]) != bytes.Length - HeaderLength)
            throw new OrbitRelayProtocolException("RELAY_FRAME_MALFORMED");
        var type = (OrbitRelayFrameType)bytes[0];
        if (!Enum.IsDefined(type))
            throw new OrbitRelayProtocolException("RELAY_FRAME_TYPE_UNKNOWN");
        return new OrbitRelayFrame(type, BinaryPrimitives.ReadUInt32BigEndian(bytes[4..]),
            bytes[HeaderLength..].ToArray());
    }
}
