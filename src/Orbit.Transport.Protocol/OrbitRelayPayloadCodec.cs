/*
 * Converts each relay message record to UTF-8 JSON bytes and back, using the metadata in
 * OrbitRelayJsonContext for every type. Each Decode method funnels into one private generic
 * helper, which checks size before parsing and turns a bad or null result into an
 * OrbitRelayProtocolException with a fixed code. Nothing here tells which message type a payload
 * holds, so callers must already know the frame type and pick the matching Decode method. Encode
 * applies no size limit, so the cap is enforced only on the receiving side.
 */
namespace Orbit.Transport.Protocol;

using System.Text.Json;

/// <summary>
/// Serializes and deserializes relay frame payloads.
/// Decoding rejects payloads larger than 64 * 1024 bytes.
/// Ticket token values must not appear in any diagnostic or exception message.
/// </summary>
public static class OrbitRelayPayloadCodec
{
    /// <summary>
    /// Each overload passes its type's context metadata, so the short JsonPropertyName keys
    /// declared on the records, such as "g" or "a", are what appear on the wire.
    /// </summary>
    public static byte[] Encode(OrbitRelayHello value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, OrbitRelayJsonContext.Default.OrbitRelayHello);

    public static byte[] Encode(OrbitRelayChallenge value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, OrbitRelayJsonContext.Default.OrbitRelayChallenge);

    public static byte[] Encode(OrbitRelayAuth value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, OrbitRelayJsonContext.Default.OrbitRelayAuth);

    public static byte[] Encode(OrbitRelayFailure value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, OrbitRelayJsonContext.Default.OrbitRelayFailure);

    public static byte[] Encode(OrbitRelaySessionOpen value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, OrbitRelayJsonContext.Default.OrbitRelaySessionOpen);

    public static byte[] Encode(OrbitRelaySessionOffer value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, OrbitRelayJsonContext.Default.OrbitRelaySessionOffer);

    public static byte[] Encode(OrbitRelaySessionRef value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, OrbitRelayJsonContext.Default.OrbitRelaySessionRef);

    public static byte[] Encode(OrbitRelayPolicyPush value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, OrbitRelayJsonContext.Default.OrbitRelayPolicyPush);

    public static byte[] Encode(OrbitRelayTicketRequest value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, OrbitRelayJsonContext.Default.OrbitRelayTicketRequest);

    public static byte[] Encode(OrbitRelayTicketGrant value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, OrbitRelayJsonContext.Default.OrbitRelayTicketGrant);

    public static byte[] Encode(OrbitRelayTicketDeny value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, OrbitRelayJsonContext.Default.OrbitRelayTicketDeny);

    /// <summary>
    /// Each Decode method only chooses the metadata for its type; the size limit and error mapping
    /// come from the shared helper below.
    /// </summary>
    public static OrbitRelayHello DecodeHello(ReadOnlySpan<byte> payload) =>
        Decode(payload, OrbitRelayJsonContext.Default.OrbitRelayHello);

    public static OrbitRelayChallenge DecodeChallenge(ReadOnlySpan<byte> payload) =>
        Decode(payload, OrbitRelayJsonContext.Default.OrbitRelayChallenge);

    public static OrbitRelayAuth DecodeAuth(ReadOnlySpan<byte> payload) =>
        Decode(payload, OrbitRelayJsonContext.Default.OrbitRelayAuth);

    public static OrbitRelayFailure DecodeFailure(ReadOnlySpan<byte> payload) =>
        Decode(payload, OrbitRelayJsonContext.Default.OrbitRelayFailure);

    public static OrbitRelaySessionOpen DecodeSessionOpen(ReadOnlySpan<byte> payload) =>
        Decode(payload, OrbitRelayJsonContext.Default.OrbitRelaySessionOpen);

    public static OrbitRelaySessionOffer DecodeSessionOffer(ReadOnlySpan<byte> payload) =>
        Decode(payload, OrbitRelayJsonContext.Default.OrbitRelaySessionOffer);

    public static OrbitRelaySessionRef DecodeSessionRef(ReadOnlySpan<byte> payload) =>
        Decode(payload, OrbitRelayJsonContext.Default.OrbitRelaySessionRef);

    public static OrbitRelayPolicyPush DecodePolicyPush(ReadOnlySpan<byte> payload) =>
        Decode(payload, OrbitRelayJsonContext.Default.OrbitRelayPolicyPush);

    public static OrbitRelayTicketRequest DecodeTicketRequest(ReadOnlySpan<byte> payload) =>
        Decode(payload, OrbitRelayJsonContext.Default.OrbitRelayTicketRequest);

    public static OrbitRelayTicketGrant DecodeTicketGrant(ReadOnlySpan<byte> payload) =>
        Decode(payload, OrbitRelayJsonContext.Default.OrbitRelayTicketGrant);

    public static OrbitRelayTicketDeny DecodeTicketDeny(ReadOnlySpan<byte> payload) =>
        Decode(payload, OrbitRelayJsonContext.Default.OrbitRelayTicketDeny);

    /// <summary>
    /// The class constraint makes a null result possible to test, since JSON text that is just null
    /// deserializes to null rather than throwing.
    /// </summary>
    private static T Decode<T>(ReadOnlySpan<byte> payload, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
        where T : class
    {
        // The limit is 65536 bytes: a 65536-byte payload is parsed, and a 65537-byte one is
        // rejected before any JSON work is done.
        if (payload.Length > 64 * 1024)
        {
            // The message is a fixed code and holds no payload content.
            throw new OrbitRelayProtocolException("RELAY_FRAME_TOO_LARGE");
        }
        try
        {
            var result = JsonSerializer.Deserialize(payload, typeInfo);
            // A payload of just null passes the parser without an exception, so it gets the same
            // malformed code here.
            if (result is null)
            {
                throw new OrbitRelayProtocolException("RELAY_FRAME_MALFORMED");
            }
            return result;
        }
        catch (JsonException)
        {
            // The JsonException is not attached as an inner exception, so its message and path
            // never travel with the protocol error.
            throw new OrbitRelayProtocolException("RELAY_FRAME_MALFORMED");
        }
    }
}
