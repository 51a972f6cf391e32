/*
 * Runs the caller's side of relay authentication over an IRelayChannel, in a fixed order of
 * frames: a hello carrying the identity key's public key and key id, a challenge from the relay, a
 * signed response, and a verdict. The challenge is checked to be 32 bytes, and the relay's offered
 * channel binding must equal the one the caller computed before anything is signed. The result is
 * null on acceptance and an error code string otherwise.
 */
using System.Security.Cryptography;
using Orbit.Transport.Protocol;

namespace Orbit.Transport.Channels;

/// <summary>
/// El saludo entre quien llama al relay y el relay, idéntico para el router y la administración
/// privada.
/// </summary>
/// <param name="identityKey">Clave con la que el llamante prueba su identidad.</param>
/// <param name="role">Rol declarado en el saludo.</param>
public sealed class RelayClientHandshake(ECDsa identityKey, string role, Func<DateTimeOffset> clock)
{
    /// <summary>
    /// Closed connections, Failure frames, unexpected frame types, malformed challenges and binding
    /// mismatches all come back as codes rather than exceptions.
    /// </summary>
    public async Task<string?> RunAsync(
        IRelayChannel channel, ReadOnlyMemory<byte> expectedChannelBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(channel);

        byte[] spki = identityKey.ExportSubjectPublicKeyInfo();
        // The key id is derived from the same SPKI bytes that are sent in base64, so the relay
        // receives both.
        string keyId = OrbitRelayAuthProtocol.KeyId(spki);

        await channel.SendAsync(new OrbitRelayFrame(
            OrbitRelayFrameType.AuthHello, 0, OrbitRelayPayloadCodec.Encode(
                new OrbitRelayHello("orbit-relay-v2", role, keyId,
                Convert.ToBase64String(spki)))), cancellationToken);

        OrbitRelayFrame? first = await channel.ReceiveAsync(cancellationToken);
        // A null frame means the channel ended; WebSocketRelayChannel returns null on a Close
        // message.
        if (first is null) return "RELAY_CONNECTION_CLOSED";
        // The relay may refuse at the hello stage, and its failure code is passed through
        // unchanged.
        if (first.Type == OrbitRelayFrameType.Failure)
            return OrbitRelayPayloadCodec.DecodeFailure(first.Payload.Span).Code;
        if (first.Type != OrbitRelayFrameType.AuthChallenge) return "RELAY_FRAME_TYPE_UNKNOWN";

        OrbitRelayChallenge challenge = OrbitRelayPayloadCodec.DecodeChallenge(first.Payload.Span);

        byte[] challengeBytes;
        try
        {
            challengeBytes = Convert.FromBase64String(challenge.ChallengeBase64);
        }
        catch (FormatException)
        {
            return "RELAY_CHALLENGE_MISMATCH";
        }
        // Only exactly 32 bytes are accepted; a valid base64 string that decodes to 31 bytes is
        // still a mismatch.
        if (challengeBytes.Length != 32)
            return "RELAY_CHALLENGE_MISMATCH";

        // This check comes before signing, so no response is ever signed for a binding other than
        // the expected one.
        if (!ChannelBindingMatches(challenge.ChannelBindingBase64,
                expectedChannelBinding.Span))
            return "RELAY_CHANNEL_BINDING_MISMATCH";

        // The signature covers the role, the challenge bytes, the expected binding and the current
        // clock time.
        await channel.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.AuthResponse, 0,
            OrbitRelayPayloadCodec.Encode(
                OrbitRelayAuthProtocol.Sign(identityKey, role, challengeBytes,
                    expectedChannelBinding.Span, clock()))), cancellationToken);

        OrbitRelayFrame? verdict = await channel.ReceiveAsync(cancellationToken);
        if (verdict is null) return "RELAY_CONNECTION_CLOSED";
        return verdict.Type switch
        {
            OrbitRelayFrameType.AuthAccepted => null,
            OrbitRelayFrameType.Failure =>
                OrbitRelayPayloadCodec.DecodeFailure(verdict.Payload.Span).Code,
            _ => "RELAY_FRAME_TYPE_UNKNOWN"
        };
    }

    private static bool ChannelBindingMatches(string offeredBase64, ReadOnlySpan<byte> expected)
    {
        byte[] offered;
        try
        {
            offered = Convert.FromBase64String(offeredBase64);
        }
        catch (FormatException)
        {
            return false;
        }
        // FixedTimeEquals returns false when the lengths differ, so a binding of the wrong size
        // fails here too.
        return CryptographicOperations.FixedTimeEquals(offered, expected);
    }
}
