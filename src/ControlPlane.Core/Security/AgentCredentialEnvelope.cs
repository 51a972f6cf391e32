using System.Globalization;
using System.Text;

namespace ControlPlane.Core.Security;

/// <summary>What the control plane returns when an agent registers: who it is and the key that signs its commands.</summary>
public sealed record AgentRegistrationReceipt(
    Guid AgentPublicId,
    Guid TenantPublicId,
    string CommandProtocol,
    AgentMessageSigningKeyDescriptor? CommandSigningKey);

/// <summary>The agent's public key that the control plane seals connection credentials to.</summary>
public sealed record AgentCredentialKeyDescriptor(
    string Version,
    string KeyId,
    string Algorithm,
    string PublicKeySpkiBase64,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// A connection credential sealed for one agent: the content key wrapped with RSA-OAEP-256 to
/// the agent's credential key, the credential under AES-256-GCM with every metadata field as
/// associated data.
/// </summary>
public sealed record AgentCredentialEnvelope(
    string Version,
    string Algorithm,
    string KeyId,
    Guid TenantPublicId,
    Guid AgentPublicId,
    Guid TargetPublicId,
    string VaultKey,
    string Purpose,
    string CredentialType,
    long IssuedAtUnixSeconds,
    long ExpiresAtUnixSeconds,
    string NonceBase64,
    string WrappedKeyBase64,
    string IvBase64,
    string CiphertextBase64);

public static class AgentCredentialEnvelopeProtocol
{
    /// <summary>
    /// Every field but the ciphertext, in declaration order and one per line, so a change to any of
    /// them fails the GCM tag.
    /// </summary>
    public static byte[] BuildAdditionalAuthenticatedData(AgentCredentialEnvelope e) => Encoding.UTF8.GetBytes(string.Join('\n',
        "clm-credential-envelope-v1", e.Version, e.Algorithm, e.KeyId, e.TenantPublicId.ToString("D"),
        e.AgentPublicId.ToString("D"), e.TargetPublicId.ToString("D"), e.VaultKey, e.Purpose, e.CredentialType,
        e.IssuedAtUnixSeconds.ToString(CultureInfo.InvariantCulture), e.ExpiresAtUnixSeconds.ToString(CultureInfo.InvariantCulture),
        e.NonceBase64, e.WrappedKeyBase64, e.IvBase64));
}
