namespace Orbit.Transport.Protocol;

using System.Text.Json.Serialization;

/// <summary>
/// Source-generated metadata for every relay payload. A missing or null non-nullable member is
/// refused as malformed, so a Failure without a code never decodes to a null code (which the
/// handshake would read as acceptance).
/// </summary>
[JsonSourceGenerationOptions(RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true)]
[JsonSerializable(typeof(OrbitRelayHello))]
[JsonSerializable(typeof(OrbitRelayChallenge))]
[JsonSerializable(typeof(OrbitRelayAuth))]
[JsonSerializable(typeof(OrbitRelayFailure))]
[JsonSerializable(typeof(OrbitRelaySessionOpen))]
[JsonSerializable(typeof(OrbitRelaySessionOffer))]
[JsonSerializable(typeof(OrbitRelaySessionRef))]
[JsonSerializable(typeof(OrbitRelayPolicyPush))]
[JsonSerializable(typeof(OrbitRelayTicketRequest))]
[JsonSerializable(typeof(OrbitRelayTicketGrant))]
[JsonSerializable(typeof(OrbitRelayTicketDeny))]
internal sealed partial class OrbitRelayJsonContext : JsonSerializerContext;
