namespace Orbit.Transport.Protocol;

using System.Text.Json.Serialization;

/// <summary>Client to relay: request a ticket for an authorized peer.</summary>
public sealed record OrbitRelayTicketRequest(
    [property: JsonPropertyName("i")] Guid RequestId,
    [property: JsonPropertyName("k")] string PeerKeyId);

/// <summary>Relay to client: ticket grant for an authorized peer.</summary>
public sealed record OrbitRelayTicketGrant(
    [property: JsonPropertyName("i")] Guid RequestId,
    [property: JsonPropertyName("k")] string PeerKeyId,
    [property: JsonPropertyName("t")] OrbitRelaySessionTicket Ticket);

/// <summary>Relay to client: ticket denial for an unauthorized peer.</summary>
public sealed record OrbitRelayTicketDeny(
    [property: JsonPropertyName("i")] Guid RequestId,
    [property: JsonPropertyName("k")] string PeerKeyId,
    [property: JsonPropertyName("c")] string Code);

/// <summary>Relay to client: stable failure code.</summary>
public sealed record OrbitRelayFailure(
    [property: JsonPropertyName("c")] string Code);
