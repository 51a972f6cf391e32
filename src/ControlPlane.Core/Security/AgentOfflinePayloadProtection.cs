/*
 * Packs a queued command's idempotency key, command type and payload into one buffer of three
 * length-prefixed fields, and parses that buffer back. Encode validates its inputs, sizes the
 * buffer exactly, then calls Write once per field in a fixed order. Decode calls Read in the same
 * order, checks each length prefix against a per-field maximum, then repeats Encode's validation
 * on the decoded strings. Every failure raises AgentMessageProtocolException with the same error
 * code.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ControlPlane.Core.Security;

public sealed record AgentQueuedResultReceipt(
    bool Accepted, string? ErrorCode = null);

public sealed record AgentQueuedCommandPlaintext(
    string IdempotencyKey,
    string CommandType,
    byte[] CommandPayload);

public static class AgentQueuedCommandPayloadCodec
{
    /// <summary>
    /// Each of the three fields is preceded by one big-endian Int32 length prefix.
    /// </summary>
    private const int HeaderBytes = sizeof(int) * 3;

    public static byte[] Encode(
        string idempotencyKey, string commandType,
        ReadOnlySpan<byte> commandPayload)
    {
        if (!AgentMessageProtocol.IsValidIdempotencyKey(idempotencyKey)
            || string.IsNullOrWhiteSpace(commandType)
            || commandType.Length > 80
            || commandType.Any(c => c is '\n' or '\r')
            || commandPayload.Length is > AgentMessageProtocol.MaximumCommandPayloadBytes or 0)
            throw new AgentMessageProtocolException(
                "OFFLINE_COMMAND_PAYLOAD_INVALID");
        var key = Encoding.UTF8.GetBytes(idempotencyKey);
        var type = Encoding.UTF8.GetBytes(commandType);
        // The buffer size is exact: for key "abc", type "Ping" and a 10-byte payload, 12 + 3 + 4 +
        // 10 = 29 bytes, so the three Writes fill it with nothing left over.
        var encoded = new byte[HeaderBytes + key.Length + type.Length
            + commandPayload.Length];
        var offset = 0;
        Write(encoded, ref offset, key);
        Write(encoded, ref offset, type);
        Write(encoded, ref offset, commandPayload);
        return encoded;
    }

    public static AgentQueuedCommandPlaintext Decode(
        ReadOnlySpan<byte> encoded)
    {
        // A buffer no longer than the three prefixes cannot hold three non-empty fields, so it is
        // rejected before parsing.
        if (encoded.Length <= HeaderBytes || encoded.Length > AgentMessageProtocol.MaximumCommandPayloadBytes + 532)
            throw new AgentMessageProtocolException(
                "OFFLINE_COMMAND_PAYLOAD_INVALID");
        var offset = 0;
        var keyBytes = Read(encoded, ref offset, AgentMessageProtocol.MaximumIdempotencyKeyLength);
        var typeBytes = Read(encoded, ref offset, 320);
        var commandPayload = Read(encoded, ref offset, AgentMessageProtocol.MaximumCommandPayloadBytes).ToArray();
        // Leftover bytes after the third field make the buffer invalid; without this check,
        // trailing data would be silently ignored.
        if (offset != encoded.Length)
            throw new AgentMessageProtocolException(
                "OFFLINE_COMMAND_PAYLOAD_INVALID");
        string key, type;
        try
        {
            // With throwOnInvalidBytes set to true, invalid UTF-8 throws instead of being
            // replaced, and the catch below turns that into the protocol error.
            key = new UTF8Encoding(false, true).GetString(keyBytes);
            type = new UTF8Encoding(false, true).GetString(typeBytes);
        }
        catch (DecoderFallbackException)
        {
            throw new AgentMessageProtocolException(
                "OFFLINE_COMMAND_PAYLOAD_INVALID");
        }
        if (!AgentMessageProtocol.IsValidIdempotencyKey(key)
            || string.IsNullOrWhiteSpace(type)
            || type.Length > 80
            || type.Any(c => c is '\n' or '\r')
            || commandPayload.Length == 0)
        {
            // The payload copy is wiped before rejecting, so a failed decode does not leave it in
            // memory.
            CryptographicOperations.ZeroMemory(commandPayload);
            throw new AgentMessageProtocolException(
                "OFFLINE_COMMAND_PAYLOAD_INVALID");
        }
        return new AgentQueuedCommandPlaintext(key, type, commandPayload);
    }

    private static void Write(
        Span<byte> destination, ref int offset, ReadOnlySpan<byte> value)
    {
        BinaryPrimitives.WriteInt32BigEndian(destination[offset..],
            value.Length);
        offset += sizeof(int);
        value.CopyTo(destination[offset..]);
        offset += value.Length;
    }

    private static ReadOnlySpan<byte> Read(
        ReadOnlySpan<byte> source, ref int offset, int maximumLength)
    {
        if (source.Length - offset < sizeof(int))
            throw new AgentMessageProtocolException(
                "OFFLINE_COMMAND_PAYLOAD_INVALID");
        var length = BinaryPrimitives.ReadInt32BigEndian(source[offset..]);
        offset += sizeof(int);
        // A zero or negative prefix is rejected along with any that exceeds the field maximum or
        // the bytes remaining.
        if (length <= 0 || length > maximumLength
            || source.Length - offset < length)
            throw new AgentMessageProtocolException(
                "OFFLINE_COMMAND_PAYLOAD_INVALID");
        var slice = source.Slice(offset, length);
        offset += length;
        return slice;
    }
}
