/*
 * Checks the relay payload and frame codecs: round trips, the 64 KiB payload limit, the 65536-byte
 * frame limit and the error codes for refused input.
 */
using System.Text;
using Orbit.Transport.Protocol;

namespace Orbit.Transport.Tests;

public sealed class OrbitProtocolTests
{
    [Fact]
    public void PayloadRoundTripsAndTicketTokenStaysOutOfText()
    {
        var grant = new OrbitRelayTicketGrant(Guid.NewGuid(), "peer", new OrbitRelaySessionTicket("secret-token"));
        var decoded = OrbitRelayPayloadCodec.DecodeTicketGrant(OrbitRelayPayloadCodec.Encode(grant));
        Assert.Equal(grant, decoded);
        // The decoded grant equals the original, yet its text form leaves out the ticket token.
        Assert.DoesNotContain("secret-token", decoded.ToString());
    }

    [Fact]
    public void PayloadOverSixtyFourKiBIsRefused()
    {
        // The limit is inclusive: the JSON padded with trailing spaces to exactly 65536 bytes
        // decodes, and one byte more is refused.
        Assert.Equal("X", OrbitRelayPayloadCodec.DecodeFailure(Padded(64 * 1024)).Code);
        var refused = Assert.Throws<OrbitRelayProtocolException>(() => OrbitRelayPayloadCodec.DecodeFailure(Padded(64 * 1024 + 1)));
        Assert.Equal("RELAY_FRAME_TOO_LARGE", refused.Code);

        static byte[] Padded(int length) => Encoding.UTF8.GetBytes("{\"c\":\"X\"}".PadRight(length));
    }

    [Theory]
    [InlineData("{}")]
    [InlineData("{\"c\":null}")]
    public void FailureWithoutCodeIsRefused(string json)
    {
        // A missing code and a null code are both refused as malformed.
        var refused = Assert.Throws<OrbitRelayProtocolException>(() => OrbitRelayPayloadCodec.DecodeFailure(Encoding.UTF8.GetBytes(json)));
        Assert.Equal("RELAY_FRAME_MALFORMED", refused.Code);
    }

    [Fact]
    public void LargestFrameRoundTrips()
    {
        // 65528 payload bytes plus 8 bytes of frame overhead give the 65536-byte maximum wire
        // frame.
        byte[] payload = Enumerable.Range(0, 65528).Select(i => (byte)i).ToArray();
        byte[] wire = OrbitRelayFrameCodec.Encode(new OrbitRelayFrame(OrbitRelayFrameType.SessionOffer, 0xDEADBEEF, payload));
        var frame = OrbitRelayFrameCodec.Decode(wire);
        Assert.Equal(65536, wire.Length);
        Assert.Equal((OrbitRelayFrameType.SessionOffer, 0xDEADBEEFu), (frame.Type, frame.ChannelId));
        Assert.Equal(payload, frame.Payload.ToArray());
    }

    [Fact]
    public void OversizedFrameIsNotEncoded()
    {
        // One byte past the largest payload is already refused when encoding.
        var frame = new OrbitRelayFrame(OrbitRelayFrameType.RelayData, 1, new byte[65529]);
        Assert.Equal("RELAY_FRAME_TOO_LARGE", Assert.Throws<OrbitRelayProtocolException>(() => OrbitRelayFrameCodec.Encode(frame)).Code);
    }

    /// <summary>
    /// Each hex input is refused with an OrbitRelayProtocolException carrying the listed code.
    /// </summary>
    [Theory]
    [InlineData("06000000", "RELAY_FRAME_MALFORMED")]
    [InlineData("060000020000000001", "RELAY_FRAME_MALFORMED")]
    [InlineData("0F00000000000000", "RELAY_FRAME_TYPE_UNKNOWN")]
    public void MalformedFrameIsRefused(string hex, string code) =>
        Assert.Equal(code, Assert.Throws<OrbitRelayProtocolException>(() => OrbitRelayFrameCodec.Decode(Convert.FromHexString(hex))).Code);
}
