/*
 * Keeps leased commands and their results in one named secret so the agent can run commands while
 * the hub connection is down and submit the results later. Each public store method takes a
 * one-slot semaphore, then loads and validates the whole state, changes it in memory and writes it
 * back whole. A command moves from the inbox to the outbox once its result is stored, and leaves
 * the outbox when the hub acknowledges it. Each of these steps appends a code to a capped event
 * log. The synchronizer runs one cycle per poll: check the clock, run unexpired inbox leases in
 * sequence order, submit stored results while connected, then pull a new batch sized to the free
 * slots.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Agent.Security;

/// <summary>
/// Persisted JSON shape; LoadAsync rejects it unless Version is 1, every list is present and inbox
/// plus outbox fit the configured capacity.
/// </summary>
internal sealed class AgentOfflineQueueState
{
    public int Version { get; set; } = 1;

    /// <summary>
    /// Zero means no time has been observed yet, which disables the rollback check in
    /// ObserveClockAsync.
    /// </summary>
    public long LastObservedUnixSeconds { get; set; }

    public List<AgentOfflineInboxItem> Inbox { get; set; } = [];

    public List<AgentOfflineOutboxItem> Outbox { get; set; } = [];

    public List<AgentOfflineQueueEvent> Events { get; set; } = [];
}

internal sealed class AgentOfflineInboxItem
{
    public required AgentQueuedCommandLease Lease { get; set; }

    public long ReceivedAtUnixSeconds { get; set; }
}

internal sealed class AgentOfflineOutboxItem
{
    public required AgentQueuedResultSubmission Submission { get; set; }

    public long CompletedAtUnixSeconds { get; set; }
}

/// <summary>
/// LoadAsync treats a blank code, a code over 80 characters or a non-positive timestamp as
/// corruption.
/// </summary>
internal sealed class AgentOfflineQueueEvent
{
    public long AtUnixSeconds { get; set; }

    public Guid? MessageId { get; set; }

    public required string Code { get; set; }
}

/// <summary>
/// Capacity-bounded local queue state kept in the secret store. It holds the
/// leased command envelopes, the stored results and a bounded list of event codes.
/// </summary>
public sealed class AgentOfflineQueueStore
{
    /// <summary>
    /// The whole queue lives under this single secret name; LoadAsync turns a missing secret into
    /// an empty state.
    /// </summary>
    private const string StateSecretName = "agent.offline-queue.v1";
    private readonly ISecretStore vault;
    private readonly AgentOfflineQueueClientOptions options;
    /// <summary>
    /// Serializes the load-modify-save cycles; it is not reentrant, so a public method must never
    /// call another public method of this store while holding it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public AgentOfflineQueueStore(
        ISecretStore vault,
        AgentOfflineQueueClientOptions options)
    {
        this.vault = vault;
        this.options = options;
    }

    /// <summary>
    /// Returns false, and records CLOCK_ROLLBACK_DETECTED, when now falls more than the tolerance
    /// before the last observed time; the stored time is not moved back in that case.
    /// </summary>
    public async Task<bool> ObserveClockAsync(
        DateTimeOffset now,
        CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            var current = now.ToUnixTimeSeconds();
            if (state.LastObservedUnixSeconds > 0 &&
                current < state.LastObservedUnixSeconds - AgentOfflineQueueProtocol.ClockRollbackToleranceSeconds)
            {
                AddEvent(state, now, null, "CLOCK_ROLLBACK_DETECTED");
                await SaveAsync(state, ct);
                return false;
            }
            // Writes are throttled to forward jumps of more than 60 seconds: with 1000 stored, now
            // 1050 saves nothing, while now 1061 stores 1061.
            if (current > state.LastObservedUnixSeconds + 60)
            {
                state.LastObservedUnixSeconds = current;
                await SaveAsync(state, ct);
            }
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Free slots are capacity minus both lists, clamped at zero: capacity 10 with 3 inbox and 2
    /// outbox items gives 5.
    /// </summary>
    public async Task<int> AvailableSlotsAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            return Math.Max(
                0,
                options.Capacity - state.Inbox.Count - state.Outbox.Count);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task AddInboxAsync(
        AgentQueuedCommandBatch batch,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // The version and size checks run before the gate is taken, so a bad batch never touches
        // stored state.
        if (batch.Version != "clm-agent-offline-v1" ||
            batch.Commands.Count > AgentOfflineQueueProtocol.MaximumBatchSize)
        {
            throw new AgentMessageProtocolException(
                "AGENT_LOCAL_QUEUE_BATCH_INVALID");
        }
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            // State is saved only after the loop, so any throw inside it discards every lease this
            // batch already added.
            foreach (var lease in batch.Commands)
            {
                if (lease.LeaseId == Guid.Empty ||
                    lease.Command.MessageId == Guid.Empty ||
                    lease.QueueExpiresAtUnixSeconds <= 0)
                {
                    throw new AgentMessageProtocolException(
                        "AGENT_LOCAL_QUEUE_BATCH_INVALID");
                }
                // SingleOrDefault relies on LoadAsync having proved lease IDs unique across both
                // lists.
                var existingInbox = state.Inbox.SingleOrDefault(
                    item => item.Lease.LeaseId == lease.LeaseId);
                var existingOutbox = state.Outbox.SingleOrDefault(
                    item => item.Submission.LeaseId == lease.LeaseId);
                // Redelivering a lease already in the inbox is a no-op only if the message ID and
                // signature match; otherwise it is a conflict.
                if (existingInbox is not null)
                {
                    if (existingInbox.Lease.Command.MessageId !=
                        lease.Command.MessageId ||
                        existingInbox.Lease.Command.SignatureBase64 !=
                        lease.Command.SignatureBase64)
                    {
                        throw new AgentMessageProtocolException(
                            "AGENT_LOCAL_QUEUE_LEASE_CONFLICT");
                    }
                    continue;
                }
                // A lease whose result is already stored is skipped, so the command is not queued
                // to run a second time.
                if (existingOutbox is not null)
                {
                    continue;
                }
                // Capacity is checked per new lease, so skipped duplicates use no slot.
                if (state.Inbox.Count + state.Outbox.Count >= options.Capacity)
                {
                    throw new AgentMessageProtocolException(
                        "AGENT_LOCAL_QUEUE_CAPACITY_EXCEEDED");
                }
                state.Inbox.Add(new AgentOfflineInboxItem
                {
                    Lease = lease,
                    ReceivedAtUnixSeconds = now.ToUnixTimeSeconds()
                });
                AddEvent(
                    state,
                    now,
                    lease.Command.MessageId,
                    "COMMAND_RECEIVED");
            }
            await SaveAsync(state, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<AgentQueuedCommandLease?> GetNextInboxAsync(
        DateTimeOffset now,
        CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            // A lease past its queue expiry leaves the inbox without running, with its own event code.
            var expired = state.Inbox
                .Where(i => i.Lease.QueueExpiresAtUnixSeconds <= now.ToUnixTimeSeconds())
                .ToList();
            foreach (var stale in expired)
            {
                state.Inbox.Remove(stale);
                AddEvent(state, now, stale.Lease.Command.MessageId, "LEASE_EXPIRED");
            }
            // Saving only when something expired avoids a write on every poll.
            if (expired.Count > 0)
            {
                await SaveAsync(state, ct);
            }
            // The lowest Sequence runs first, and equal sequences keep inbox order because OrderBy
            // is stable; an empty inbox returns null.
            var item = state.Inbox
                .OrderBy(i => i.Lease.Command.Sequence)
                .FirstOrDefault();
            return item?.Lease;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task MoveToOutboxAsync(
        Guid leaseId,
        SignedAgentCommandResult result,
        DateTimeOffset now,
        CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            var inbox = state.Inbox.SingleOrDefault(i => i.Lease.LeaseId == leaseId)
                       ?? throw new AgentMessageProtocolException(
                           "AGENT_LOCAL_QUEUE_ITEM_NOT_FOUND");
            // The result must carry the same message ID and sequence as the leased command; on
            // mismatch nothing moves.
            if (inbox.Lease.Command.MessageId != result.MessageId ||
                inbox.Lease.Command.Sequence != result.Sequence)
            {
                throw new AgentMessageProtocolException(
                    "AGENT_LOCAL_QUEUE_RESULT_BINDING_INVALID");
            }
            // Removing and adding in one save keeps the combined count unchanged, so a completed
            // command still uses its slot until it is acknowledged.
            state.Inbox.Remove(inbox);
            state.Outbox.Add(new AgentOfflineOutboxItem
            {
                Submission = new AgentQueuedResultSubmission(
                    "clm-agent-offline-v1",
                    leaseId,
                    result),
                CompletedAtUnixSeconds = now.ToUnixTimeSeconds()
            });
            AddEvent(
                state,
                now,
                result.MessageId,
                "RESULT_STORED");
            await SaveAsync(state, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<AgentQueuedResultSubmission>> GetOutboxAsync(
        CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            // Oldest completions come first; the array is a snapshot, so callers iterate it
            // without holding the gate.
            return state.Outbox
                .OrderBy(i => i.CompletedAtUnixSeconds)
                .Select(i => i.Submission)
                .ToArray();
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task AcknowledgeOutboxAsync(
        Guid leaseId,
        string eventCode,
        DateTimeOffset now,
        CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            var item = state.Outbox.SingleOrDefault(i => i.Submission.LeaseId == leaseId);
            // An unknown lease returns without writing, so repeated acknowledgements do nothing.
            if (item is null)
            {
                return;
            }
            state.Outbox.Remove(item);
            AddEvent(
                state,
                now,
                item.Submission.Result.MessageId,
                eventCode);
            await SaveAsync(state, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task RecordEventAsync(
        string code,
        Guid? messageId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // These limits match the event checks in LoadAsync, so a code that passes here cannot make
        // the stored state fail to load later.
        if (string.IsNullOrWhiteSpace(code) ||
            code.Length > 80 ||
            code.Any(c => c is '\r' or '\n'))
        {
            throw new ArgumentException(
                "Local queue event code is invalid.",
                nameof(code));
        }
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            AddEvent(state, now, messageId, code);
            await SaveAsync(state, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<AgentOfflineQueueState> LoadAsync(CancellationToken ct)
    {
        string json;
        try
        {
            // Only a missing secret yields a fresh state; other failures from the secret store
            // propagate.
            json = await vault.ResolveAsync(StateSecretName, ct);
        }
        catch (KeyNotFoundException)
        {
            return new AgentOfflineQueueState();
        }
        // 32 × 1024 × 1024 characters, the same limit SaveAsync enforces.
        if (json.Length > AgentOfflineQueueProtocol.MaximumLocalStateCharacters)
        {
            throw new AgentMessageProtocolException(
                "AGENT_LOCAL_QUEUE_CORRUPT");
        }
        try
        {
            var state = JsonSerializer.Deserialize<AgentOfflineQueueState>(
                json,
                AgentOfflineQueueJsonContext.Default.AgentOfflineQueueState);
            // Any broken invariant, from a null list or non-positive timestamp to an over-capacity
            // queue, is reported as the same corruption code.
            if (state is null ||
                state.Version != 1 ||
                state.LastObservedUnixSeconds < 0 ||
                state.Inbox is null ||
                state.Outbox is null ||
                state.Events is null ||
                state.Inbox.Count + state.Outbox.Count > options.Capacity ||
                state.Events.Count > AgentOfflineQueueProtocol.MaximumLocalEventCount ||
                state.Inbox.Any(x => x is null || x.Lease is null ||
                    x.Lease.LeaseId == Guid.Empty ||
                    x.Lease.Command is null ||
                    x.ReceivedAtUnixSeconds <= 0) ||
                state.Outbox.Any(x => x is null || x.Submission is null ||
                    x.Submission.LeaseId == Guid.Empty ||
                    x.Submission.Result is null ||
                    x.CompletedAtUnixSeconds <= 0) ||
                state.Events.Any(x => x is null || x.AtUnixSeconds <= 0 ||
                    string.IsNullOrWhiteSpace(x.Code) ||
                    x.Code.Length > 80) ||
                state.Inbox.Select(x => x.Lease.LeaseId)
                    .Concat(state.Outbox.Select(x => x.Submission.LeaseId))
                    .Distinct()
                    .Count() != state.Inbox.Count + state.Outbox.Count)
            {
                throw new AgentMessageProtocolException(
                    "AGENT_LOCAL_QUEUE_CORRUPT");
            }
            return state;
        }
        catch (JsonException)
        {
            throw new AgentMessageProtocolException(
                "AGENT_LOCAL_QUEUE_CORRUPT");
        }
    }

    private async Task SaveAsync(
        AgentOfflineQueueState state,
        CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(
            state,
            AgentOfflineQueueJsonContext.Default.AgentOfflineQueueState);
        // An oversized state is never written, so the previously stored state stays as it was and
        // the change is lost with a capacity error.
        if (json.Length > AgentOfflineQueueProtocol.MaximumLocalStateCharacters)
        {
            throw new AgentMessageProtocolException(
                "AGENT_LOCAL_QUEUE_CAPACITY_EXCEEDED");
        }
        await vault.PutNamedAsync(StateSecretName, json, ct);
    }

    private static void AddEvent(
        AgentOfflineQueueState state,
        DateTimeOffset now,
        Guid? messageId,
        string code)
    {
        state.Events.Add(new AgentOfflineQueueEvent
        {
            AtUnixSeconds = now.ToUnixTimeSeconds(),
            MessageId = messageId,
            Code = code
        });
        // The oldest events are dropped from the front: with the maximum at M and M+1 entries, one
        // entry is removed from index 0.
        if (state.Events.Count > AgentOfflineQueueProtocol.MaximumLocalEventCount)
        {
            state.Events.RemoveRange(0, state.Events.Count - AgentOfflineQueueProtocol.MaximumLocalEventCount);
        }
    }
}

/// <summary>
/// Bounded background synchronizer. It hands each queued command to the
/// processor, stores the result and submits stored results when connected.
/// </summary>
public sealed class AgentOfflineQueueSynchronizer
{
    private readonly AgentSignedCommandProcessor commands;
    private readonly AgentOfflineQueueStore store;
    private readonly AgentOfflineQueueClientOptions options;
    private readonly ILogger<AgentOfflineQueueSynchronizer>? logger;

    public AgentOfflineQueueSynchronizer(
        AgentSignedCommandProcessor commands,
        AgentOfflineQueueStore store,
        AgentOfflineQueueClientOptions options,
        ILogger<AgentOfflineQueueSynchronizer>? logger = null)
    {
        this.commands = commands;
        this.store = store;
        this.options = options;
        this.logger = logger;
    }

    /// <summary>
    /// Loops until cancelled, waiting PollSeconds between cycles; cancellation during the delay
    /// ends the method by throwing.
    /// </summary>
    public async Task RunAsync(
        HubConnection connection,
        CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await SynchronizeOnceAsync(connection, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // Only the exception type is logged so that command contents do not reach the
                // logs.
                logger?.LogWarning(
                    "Offline queue synchronization will retry after exception type {ExceptionType}; payloads are redacted.",
                    exception.GetType().FullName);
                try
                {
                    // CancellationToken.None lets the retry event persist even while shutdown is
                    // cancelling the loop.
                    await store.RecordEventAsync(
                        "SYNC_RETRY",
                        null,
                        DateTimeOffset.UtcNow,
                        CancellationToken.None);
                }
                catch (Exception storeException)
                {
                    logger?.LogError(
                        "Offline queue could not persist retry event; exception type {ExceptionType}.",
                        storeException.GetType().FullName);
                }
            }
            await Task.Delay(
                TimeSpan.FromSeconds(options.PollSeconds),
                ct);
        }
    }

    public async Task SynchronizeOnceAsync(
        HubConnection connection,
        CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var clockSafe = await store.ObserveClockAsync(now, ct);
        // Inbox leases run even while disconnected; each pass re-reads the store and the time, so
        // leases that expire during a long command are dropped before they run.
        while (clockSafe &&
               await store.GetNextInboxAsync(DateTimeOffset.UtcNow, ct) is { } lease)
        {
            var result = await commands.HandleAsync(lease.Command, ct);
            await store.MoveToOutboxAsync(
                lease.LeaseId,
                result,
                DateTimeOffset.UtcNow,
                ct);
        }

        // Without a connection the cycle ends before submitting results or pulling new commands.
        if (connection.State != HubConnectionState.Connected)
        {
            return;
        }
        foreach (var submission in await store.GetOutboxAsync(ct))
        {
            var receipt = await connection.InvokeAsync<AgentQueuedResultReceipt>(
                "SubmitQueuedCommandResult",
                submission,
                ct);
            if (receipt.Accepted)
            {
                await store.AcknowledgeOutboxAsync(
                    submission.LeaseId,
                    "RESULT_ACKNOWLEDGED",
                    DateTimeOffset.UtcNow,
                    ct);
                continue;
            }
            // A stale lease is removed as well, with its own event code, because the hub will
            // deliver the command again.
            if (receipt.ErrorCode == "AGENT_QUEUE_LEASE_STALE")
            {
                await store.AcknowledgeOutboxAsync(
                    submission.LeaseId,
                    "RESULT_LEASE_STALE_REDELIVERY_REQUIRED",
                    DateTimeOffset.UtcNow,
                    ct);
                continue;
            }
            // Any other rejection throws, which stops the remaining submissions and the pull for
            // this cycle; RunAsync then records a retry.
            throw new AgentMessageProtocolException(
                receipt.ErrorCode ?? "AGENT_QUEUE_RESULT_REJECTED");
        }

        // A clock rollback blocks running and pulling commands, but results already stored are
        // still submitted above.
        if (!clockSafe)
        {
            return;
        }
        var availableSlots = await store.AvailableSlotsAsync(ct);
        if (availableSlots == 0)
        {
            return;
        }
        // The request asks for the smaller of BatchSize and the free slots: BatchSize 20 with 5
        // slots asks for 5. AddInboxAsync still enforces capacity.
        var batch = await connection.InvokeAsync<AgentQueuedCommandBatch>(
            "PullQueuedCommands",
            Math.Min(options.BatchSize, availableSlots),
            ct);
        if (batch.Commands.Count > 0)
        {
            await store.AddInboxAsync(
                batch,
                DateTimeOffset.UtcNow,
                ct);
        }
    }
}
