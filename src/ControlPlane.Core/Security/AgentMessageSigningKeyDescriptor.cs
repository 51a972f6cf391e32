/*
 * Immutable record describing one signing public key, its algorithm and validity window.
 */
namespace ControlPlane.Core.Security;

public sealed record AgentMessageSigningKeyDescriptor(
    string Version,
    string KeyId,
    string Algorithm,
    string PublicKeySpkiBase64,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc);
