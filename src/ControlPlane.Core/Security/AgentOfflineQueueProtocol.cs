namespace ControlPlane.Core.Security;

/// <summary>
/// Offline-first (portal under-available) agent protocol. The agent stays a pure outbound long poller;
/// when the portal is unreachable it persists each downloaded signed command together with its signed
/// result, and replays the signed results once the portal is reachable again.
/// </summary>
public static class AgentOfflineQueueProtocol
{
    /// <summary>
    /// Compared ordinally by IsSupported, so any change of spelling or case makes stored offline
    /// state unsupported. At 100 per batch, a full 1000-item queue needs at least ten replay
    /// batches.
    /// </summary>
    public const string Version = "clm-agent-offline-v1";

    /// <summary>Bounded batch so one replay never exceeds the server's command/result limits.</summary>
    public const int MaximumBatchSize = 100;

    /// <summary>Bounded total local queue.</summary>
    public const int MaximumLocalItems = 1000;

    /// <summary>
    /// Bound on the serialized local queue so a corrupt or hostile local file cannot exhaust memory
    /// before deserialization.
    /// </summary>
    public const int MaximumLocalStateCharacters = 32 * 1024 * 1024;

    /// <summary>
    /// Local event log is capped independently of server limits so a misbehaving agent cannot fill its
    /// own persisted state.
    /// </summary>
    public const int MaximumLocalEventCount = 256;

    /// <summary>Small allowance used only to validate locally generated clock metadata.</summary>
    public const int ClockRollbackToleranceSeconds = 60;

    /// <summary>
    /// Null and values that differ only in case are not supported.
    /// </summary>
    public static bool IsSupported(string? value) =>
        string.Equals(value, Version, StringComparison.Ordinal);
}

/// <summary>
/// One command currently assigned to an agent, together with the lifetime for which it stays queued.
/// </summary>
public sealed record AgentQueuedCommandLease(
    Guid LeaseId,
    SignedAgentCommandEnvelope Command,
    long QueueExpiresAtUnixSeconds);

/// <summary>
/// A bounded batch of queued commands, each an already-signed command envelope.
/// </summary>
public sealed record AgentQueuedCommandBatch(
    string Version,
    IReadOnlyList<AgentQueuedCommandLease> Commands);

/// <summary>
/// A signed result the agent replays for a lease once the portal is reachable again.
/// </summary>
public sealed record AgentQueuedResultSubmission(
    string Version,
    Guid LeaseId,
    SignedAgentCommandResult Result);
