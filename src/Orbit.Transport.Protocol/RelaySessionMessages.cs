namespace Orbit.Transport.Protocol;

using System.Text.Json.Serialization;

/// <summary>
/// Relay to sender response to SessionOpen. Carries the SessionId and the
/// key id of the peer the session was opened for.
/// </summary>
public sealed record OrbitRelaySessionOffer(
    [property: JsonPropertyName("i")] Guid SessionId,
    [property: JsonPropertyName("k")] string PeerKeyId);

/// <summary>
/// Relay to target notification that an inbound session is available.
/// Contains only the 16-byte canonical SessionId.
/// </summary>
public sealed record OrbitRelaySessionRef(
    [property: JsonPropertyName("i")] Guid SessionId);
