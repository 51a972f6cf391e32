/*
 * Declares immutable records for a command sent to an agent and its returned result, each with
 * identifiers, sequence, nonce, idempotency key, Base64 payload and signature, plus an exception
 * exposing a failure code.
 */
namespace ControlPlane.Core.Security;

public sealed record SignedAgentCommandEnvelope(
    string Version,
    string Algorithm,
    string SigningKeyId,
    Guid TenantPublicId,
    Guid AgentPublicId,
    Guid MessageId,
    long Sequence,
    long IssuedAtUnixSeconds,
    long ExpiresAtUnixSeconds,
    string NonceBase64,
    string IdempotencyKey,
    string CommandType,
    string CommandPayloadBase64,
    string SignatureBase64);

/// <summary>
/// Unlike the envelope, a result has one completion timestamp and no expiry or command type.
/// </summary>
public sealed record SignedAgentCommandResult(
    string Version,
    string Algorithm,
    string SigningKeyId,
    Guid TenantPublicId,
    Guid AgentPublicId,
    Guid MessageId,
    long Sequence,
    long CompletedAtUnixSeconds,
    string NonceBase64,
    string IdempotencyKey,
    string ResultPayloadBase64,
    string SignatureBase64);

public sealed class AgentMessageProtocolException : Exception
{
    /// <summary>
    /// The code doubles as the exception message, so Code and Message hold the same string.
    /// </summary>
    public AgentMessageProtocolException(string code) : base(code)
    {
        Code = code;
    }

    public string Code { get; }
}
