/*
 * Plain data shapes for a command ledger: a versioned state holding the highest sequence recorded
 * and a list of entries. Each entry carries a message id, its sequence, hashed idempotency key,
 * payload and nonce digests, an expiry, and completion status with an optional Base64 result.
 */
namespace Agent.Security;

internal sealed class AgentCommandLedgerState
{
    public int Version { get; set; } = 1;
    public long HighestSequence { get; set; }
    public List<AgentCommandLedgerEntry> Entries { get; set; } = new();
}

internal sealed class AgentCommandLedgerEntry
{
    public Guid MessageId { get; set; }
    public long Sequence { get; set; }
    public string IdempotencyKeyHash { get; set; } = string.Empty;
    public string PayloadSha256 { get; set; } = string.Empty;
    public string NonceSha256 { get; set; } = string.Empty;
    public long ExpiresAtUnixSeconds { get; set; }
    public bool Completed { get; set; }
    public long? CompletedAtUnixSeconds { get; set; }
    public string? ResultPayloadBase64 { get; set; }
}
