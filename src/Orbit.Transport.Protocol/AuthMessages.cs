namespace Orbit.Transport.Protocol;

using System.Text.Json.Serialization;

/// <summary>Client to relay: protocol version, declared role, key id and the SPKI it derives from.</summary>
public sealed record OrbitRelayHello(
    [property: JsonPropertyName("v")] string Protocol,
    [property: JsonPropertyName("r")] string Role,
    [property: JsonPropertyName("k")] string KeyId,
    [property: JsonPropertyName("p")] string PublicKeyBase64);

/// <summary>Relay to client: a 32-byte challenge and the relay's channel binding.</summary>
public sealed record OrbitRelayChallenge(
    [property: JsonPropertyName("c")] string ChallengeBase64,
    [property: JsonPropertyName("b")] string ChannelBindingBase64);

/// <summary>Client to relay: signing time and the signature made by <see cref="OrbitRelayAuthProtocol.Sign"/>.</summary>
public sealed record OrbitRelayAuth(
    [property: JsonPropertyName("t")] long TimestampUnixSeconds,
    [property: JsonPropertyName("s")] string SignatureBase64);
