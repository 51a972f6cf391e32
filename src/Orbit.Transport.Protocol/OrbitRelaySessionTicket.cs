namespace Orbit.Transport.Protocol;

using System.Text.Json.Serialization;

/// <summary>Relay-issued permission to open one session with an authorized peer.</summary>
public sealed record OrbitRelaySessionTicket(
    [property: JsonPropertyName("t")] string Token)
{
    /// <summary>Never shows the token, nor does the ToString of any record that holds a ticket.</summary>
    public override string ToString() => "OrbitRelaySessionTicket { Token = *** }";
}

/// <summary>Sender to relay: open a session with the peer the ticket was granted for.</summary>
public sealed record OrbitRelaySessionOpen(
    [property: JsonPropertyName("t")] OrbitRelaySessionTicket Ticket);
