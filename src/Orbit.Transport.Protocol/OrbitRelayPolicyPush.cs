namespace Orbit.Transport.Protocol;

using System.Text.Json.Serialization;

/// <summary>
/// Relay to client delta carrying a per-recipient visible inventory change.
/// KeyIds in AddKeyIds and RemoveKeyIds are already visibility-filtered for this peer.
/// </summary>
public sealed record OrbitRelayPolicyPush(
    [property: JsonPropertyName("g")] long Generation,
    [property: JsonPropertyName("s")] bool IsSnapshot,
    [property: JsonPropertyName("f")] bool IsFinal,
    [property: JsonPropertyName("a")] string[] AddKeyIds,
    [property: JsonPropertyName("r")] string[] RemoveKeyIds);
