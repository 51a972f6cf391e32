namespace ControlPlane.Core.Security;

/// <summary>Address and certificate pin for the relay that owns an agent's enrolment record.</summary>
/// <param name="RelayUrl">HTTPS origin of the relay.</param>
/// <param name="TlsPinSha256">SHA-256 of the DER SubjectPublicKeyInfo.</param>
public sealed record AgentRelayTarget(string RelayUrl,string TlsPinSha256);

/// <summary>Non-secret enrolment result persisted locally after a successful relay exchange.</summary>
public sealed record AgentEnrollmentReceipt(Guid AgentPublicId,AgentRelayTarget? Relay);
