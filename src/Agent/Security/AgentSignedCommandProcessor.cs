/*
 * Runs signed commands from the control plane and answers each with a result signed by the agent's
 * own key. HandleAsync checks the envelope's trust binding, identity, lifetime and signature. It
 * then loads a ledger kept as JSON in the secret store, which it uses to answer retries from
 * cache, refuse replays and record the command before the handler runs. The gate lets one call run
 * at a time, so each call loads the ledger the previous one saved. Validation, replay and ledger
 * failures come back as signed failure results that echo the request's message id, sequence, nonce
 * and idempotency key.
 */
using System.Security.Cryptography;
using System.Text;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;

namespace Agent.Security;

public sealed class AgentSignedCommandProcessor
{
    /// <summary>
    /// Vault entry holding the ledger JSON; LoadLedgerAsync treats its absence as an empty ledger.
    /// </summary>
    private const string LedgerSecretName = "agent.command-ledger.v1";
    /// <summary>
    /// Character cap on the ledger JSON: exceeding it reads as COMMAND_LEDGER_CORRUPT on load and
    /// COMMAND_LEDGER_CAPACITY_EXCEEDED on save.
    /// </summary>
    private const int MaximumLedgerCharacters = 16 * 1024 * 1024;
    /// <summary>
    /// Budget of 8,388,608 characters for cached base64 results across all entries, half the ledger
    /// cap.
    /// </summary>
    private const int MaximumCachedResultCharacters = MaximumLedgerCharacters / 2;
    private readonly IAgentCommandHandler _handler;
    private readonly ISecretStore _vault;
    private readonly AgentRuntimeSecurityContext _runtime;
    private readonly AgentMessageSigningKey _resultSigningKey;
    private readonly ILogger<AgentSignedCommandProcessor>? _logger;
    /// <summary>
    /// One permit: each call loads, edits and saves the whole ledger, so without it two calls could
    /// read the same state and one save would drop the other's entry.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AgentSignedCommandProcessor(
        IAgentCommandHandler handler,
        ISecretStore vault,
        AgentRuntimeSecurityContext runtime,
        AgentMessageSigningKey resultSigningKey,
        ILogger<AgentSignedCommandProcessor>? logger = null)
    {
        _handler = handler;
        _vault = vault;
        _runtime = runtime;
        _resultSigningKey = resultSigningKey;
        _logger = logger;
    }

    /// <summary>Public identity needed by the control plane to validate result proofs.</summary>
    public AgentMessageSigningKeyDescriptor ResultSigningKey => _resultSigningKey.Descriptor;

    /// <summary>Validates the full signed-message envelope before commands mutate infrastructure, including anti-replay and idempotency.</summary>
    public async Task<SignedAgentCommandResult> HandleAsync(SignedAgentCommandEnvelope envelope, CancellationToken ct)
    {
        // Declared outside the try so the finally can zero them; ValidateEnvelope writes them
        // through out parameters, so a nonce decoded before a later check fails is still zeroed.
        byte[]? payload = null;
        byte[]? nonce = null;
        await _gate.WaitAsync(ct);
        try
        {
            AgentRegistrationReceipt identity;
            try
            {
                identity = ValidateEnvelope(envelope, out payload, out nonce);
                var payloadHash = AgentMessageProtocol.HashHex(payload);
                var nonceHash = AgentMessageProtocol.HashHex(nonce);
                var idempotencyHash = AgentMessageProtocol.HashHex(Encoding.UTF8.GetBytes(envelope.IdempotencyKey));
                var command = AgentMessageProtocol.DeserializeCommand(payload);
                // The command's type must match the envelope's, and an idempotency key inside the
                // payload, when present, must equal the envelope's.
                if (AgentMessageProtocol.CommandType(command) != envelope.CommandType ||
                    command.IdempotencyKey is not null && command.IdempotencyKey != envelope.IdempotencyKey)
                    throw new AgentMessageProtocolException("COMMAND_BINDING_INVALID");

                var ledger = await LoadLedgerAsync(ct);
                PruneReplayWindow(ledger);
                // IsValidLedger rejects duplicate idempotency hashes on load, so at most one entry
                // matches.
                var existing = ledger.Entries.SingleOrDefault(e => e.IdempotencyKeyHash == idempotencyHash);
                if (existing is not null)
                {
                    // A matching idempotency key counts as a retry only when message id, sequence,
                    // payload and nonce all match as well; any difference is a conflict.
                    if (existing.MessageId != envelope.MessageId || existing.Sequence != envelope.Sequence ||
                        existing.PayloadSha256 != payloadHash || existing.NonceSha256 != nonceHash)
                        return SignFixedFailure(envelope, identity, "COMMAND_IDEMPOTENCY_CONFLICT");
                    // The entry was saved but never completed, so the handler may or may not have
                    // run (after cancellation, a crash or a failed second save), and the command
                    // is not run again.
                    if (!existing.Completed) return SignFixedFailure(envelope, identity, "COMMAND_OUTCOME_UNKNOWN");
                    // The cached result was cleared by EvictCachedPayloads to fit the ledger
                    // budget.
                    if (existing.ResultPayloadBase64 is null) return SignFixedFailure(envelope, identity, "COMMAND_RESULT_EVICTED");
                    return SignPayload(envelope, identity, existing.ResultPayloadBase64);
                }

                // With a window of 100 and a highest sequence of 250 the mark is 150, so sequence
                // 150 is refused; Math.Max holds the mark at 0 until the highest exceeds the
                // window, accepting any positive sequence.
                var lowWaterMark = Math.Max(0, ledger.HighestSequence - AgentMessageProtocol.ReplayWindowSize);
                if (envelope.Sequence <= lowWaterMark) return SignFixedFailure(envelope, identity, "COMMAND_SEQUENCE_TOO_OLD");
                // Catches a sequence number or a message id reused under a different idempotency key; the ledger
                // holds each only once.
                if (ledger.Entries.Any(e => e.Sequence == envelope.Sequence)) return SignFixedFailure(envelope, identity, "COMMAND_SEQUENCE_REPLAYED");
                if (ledger.Entries.Any(e => e.MessageId == envelope.MessageId)) return SignFixedFailure(envelope, identity, "COMMAND_MESSAGE_REPLAYED");

                // The entry is saved before the handler runs, so if execution is cancelled or the
                // process stops, a retry gets COMMAND_OUTCOME_UNKNOWN instead of a second
                // execution.
                var entry = new AgentCommandLedgerEntry
                {
                    MessageId = envelope.MessageId,
                    Sequence = envelope.Sequence,
                    IdempotencyKeyHash = idempotencyHash,
                    PayloadSha256 = payloadHash,
                    NonceSha256 = nonceHash,
                    ExpiresAtUnixSeconds = envelope.ExpiresAtUnixSeconds
                };
                ledger.HighestSequence = Math.Max(ledger.HighestSequence, envelope.Sequence);
                ledger.Entries.Add(entry);
                // A higher HighestSequence can raise the mark, so entries that just left the
                // window are dropped before the save.
                PruneReplayWindow(ledger);
                await SaveLedgerAsync(ledger, ct);

                AgentCommandResult result;
                try
                {
                    result = await _handler.HandleAsync(command, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation of this call leaves the saved entry incomplete.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger?.LogError("Signed agent command handler failed with exception type {ExceptionType}; message and payload are redacted.", ex.GetType().FullName);
                    // Other handler failures are recorded as a completed generic failure, so a
                    // retry returns this same failure instead of running the command again.
                    result = AgentCommandResult.Fail("COMMAND_EXECUTION_FAILED");
                }
                byte[] resultPayload;
                // An oversized result is replaced by a small failure result carrying that code.
                try { resultPayload = AgentMessageProtocol.SerializeResult(result); }
                catch (AgentMessageProtocolException ex) when (ex.Code == "RESULT_PAYLOAD_TOO_LARGE")
                { resultPayload = AgentMessageProtocol.SerializeResult(AgentCommandResult.Fail("RESULT_PAYLOAD_TOO_LARGE")); }
                try
                {
                    entry.Completed = true;
                    entry.CompletedAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    entry.ResultPayloadBase64 = Convert.ToBase64String(resultPayload);
                    // If eviction cannot make room, it throws before the save, so the outer catch
                    // returns a signed capacity failure while the stored entry stays incomplete.
                    EvictCachedPayloads(ledger, entry);
                    await SaveLedgerAsync(ledger, ct);
                    return SignPayload(envelope, identity, entry.ResultPayloadBase64);
                }
                finally { CryptographicOperations.ZeroMemory(resultPayload); }
            }
            catch (AgentMessageProtocolException ex)
            {
                // identity is unassigned when ValidateEnvelope threw, so it is read again to sign
                // the failure.
                identity = _runtime.GetRequired();
                return SignFixedFailure(envelope, identity, ex.Code);
            }
        }
        finally
        {
            if (payload is not null) CryptographicOperations.ZeroMemory(payload);
            if (nonce is not null) CryptographicOperations.ZeroMemory(nonce);
            _gate.Release();
        }
    }

    private AgentRegistrationReceipt ValidateEnvelope(SignedAgentCommandEnvelope envelope, out byte[] payload, out byte[] nonce)
    {
        var identity = _runtime.GetRequired();
        if (identity.CommandProtocol != "clm-agent-message-v1" ||
            identity.CommandSigningKey is null ||
            !AgentMessageProtocol.IsValidDescriptor(identity.CommandSigningKey, DateTimeOffset.UtcNow))
            throw new AgentMessageProtocolException("COMMAND_TRUST_NOT_BOUND");
        if (envelope.Version != "clm-agent-message-v1" ||
            envelope.Algorithm != "ECDSA-P256-SHA256-P1363")
            throw new AgentMessageProtocolException("COMMAND_PROTOCOL_UNSUPPORTED");
        if (envelope.TenantPublicId != identity.TenantPublicId || envelope.AgentPublicId != identity.AgentPublicId ||
            envelope.MessageId == Guid.Empty || envelope.Sequence <= 0)
            throw new AgentMessageProtocolException("COMMAND_IDENTITY_INVALID");
        if (!AgentMessageProtocol.IsValidIdempotencyKey(envelope.IdempotencyKey) ||
            string.IsNullOrWhiteSpace(envelope.CommandType) || envelope.CommandType.Length > 80)
            throw new AgentMessageProtocolException("COMMAND_BINDING_INVALID");
        // For example, at now 1000, an envelope issued at 990 and expiring at 1300 passes only if
        // the maximum lifetime is at least 310 seconds, since both its age and its span are
        // checked against that maximum.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (envelope.ExpiresAtUnixSeconds <= now ||
            envelope.IssuedAtUnixSeconds > now + AgentMessageProtocol.MaximumClockSkewSeconds ||
            envelope.IssuedAtUnixSeconds < now - AgentMessageProtocol.MaximumCommandLifetimeSeconds ||
            envelope.ExpiresAtUnixSeconds - envelope.IssuedAtUnixSeconds is <= 0 or > AgentMessageProtocol.MaximumCommandLifetimeSeconds)
            throw new AgentMessageProtocolException("COMMAND_EXPIRED");
        nonce = AgentMessageProtocol.DecodeBase64(envelope.NonceBase64, 32, "COMMAND_NONCE_INVALID");
        // The signature is decoded only to check its length of 64 bytes, the P1363 form of a P-256
        // signature; the bytes are discarded.
        _ = AgentMessageProtocol.DecodeBase64(envelope.SignatureBase64, 64, "COMMAND_SIGNATURE_INVALID");
        payload = AgentMessageProtocol.DecodePayload(envelope.CommandPayloadBase64, AgentMessageProtocol.MaximumCommandPayloadBytes, "COMMAND_PAYLOAD_SIZE_INVALID");
        if (!AgentMessageProtocol.VerifyCommandSignature(envelope, identity.CommandSigningKey))
            throw new AgentMessageProtocolException("COMMAND_SIGNATURE_INVALID");
        return identity;
    }

    /// <summary>
    /// Serializes a failure result for the code and signs it the same way as a handler result,
    /// zeroing the bytes afterward.
    /// </summary>
    private SignedAgentCommandResult SignFixedFailure(SignedAgentCommandEnvelope command, AgentRegistrationReceipt identity, string code)
    {
        var payload = AgentMessageProtocol.SerializeResult(AgentCommandResult.Fail(code));
        try { return SignPayload(command, identity, Convert.ToBase64String(payload)); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// Binds the result to the request by echoing its message id, sequence, nonce and idempotency
    /// key, adds this agent's ids and the result key's id, then signs it.
    /// </summary>
    private SignedAgentCommandResult SignPayload(SignedAgentCommandEnvelope command, AgentRegistrationReceipt identity, string resultPayloadBase64)
    {
        var unsigned = new SignedAgentCommandResult(
            "clm-agent-message-v1",
            "ECDSA-P256-SHA256-P1363",
            _resultSigningKey.Descriptor.KeyId,
            identity.TenantPublicId,
            identity.AgentPublicId,
            command.MessageId,
            command.Sequence,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            command.NonceBase64,
            command.IdempotencyKey,
            resultPayloadBase64,
            string.Empty);
        return _resultSigningKey.SignResult(unsigned);
    }

    private async Task<AgentCommandLedgerState> LoadLedgerAsync(CancellationToken ct)
    {
        string? json;
        try { json = await _vault.ResolveAsync(LedgerSecretName, ct); }
        catch (KeyNotFoundException) { return new AgentCommandLedgerState(); }
        if (json.Length > MaximumLedgerCharacters) throw new AgentMessageProtocolException("COMMAND_LEDGER_CORRUPT");
        try
        {
            var ledger = System.Text.Json.JsonSerializer.Deserialize(json, AgentCommandLedgerJsonContext.Default.AgentCommandLedgerState);
            // Any failed check maps to COMMAND_LEDGER_CORRUPT, so every command is refused while
            // the stored ledger stays as it is.
            if (ledger is null || ledger.Version != 1 || ledger.HighestSequence < 0 || ledger.Entries is null ||
                ledger.Entries.Count > 1025 || !IsValidLedger(ledger))
                throw new AgentMessageProtocolException("COMMAND_LEDGER_CORRUPT");
            return ledger;
        }
        catch (System.Text.Json.JsonException) { throw new AgentMessageProtocolException("COMMAND_LEDGER_CORRUPT"); }
    }

    private async Task SaveLedgerAsync(AgentCommandLedgerState ledger, CancellationToken ct)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(ledger, AgentCommandLedgerJsonContext.Default.AgentCommandLedgerState);
        // The size is checked before writing, so an oversized ledger never replaces the stored
        // one.
        if (json.Length > MaximumLedgerCharacters) throw new AgentMessageProtocolException("COMMAND_LEDGER_CAPACITY_EXCEEDED");
        await _vault.PutNamedAsync(LedgerSecretName, json, ct);
    }

    private static void PruneReplayWindow(AgentCommandLedgerState ledger)
    {
        var lowWaterMark = Math.Max(0, ledger.HighestSequence - AgentMessageProtocol.ReplayWindowSize);
        ledger.Entries.RemoveAll(e => e.Sequence <= lowWaterMark);
    }

    private static bool IsValidLedger(AgentCommandLedgerState ledger)
    {
        // Message ids, sequences and idempotency hashes must each be unique, sequences must lie
        // between 1 and HighestSequence, and hashes must be 64 hex characters.
        return ledger.Entries.Select(e => e.MessageId).Distinct().Count() == ledger.Entries.Count &&
               ledger.Entries.Select(e => e.Sequence).Distinct().Count() == ledger.Entries.Count &&
               ledger.Entries.Select(e => e.IdempotencyKeyHash).Distinct(StringComparer.Ordinal).Count() == ledger.Entries.Count &&
               ledger.Entries.All(e => e.MessageId != Guid.Empty && e.Sequence > 0 && e.Sequence <= ledger.HighestSequence &&
                                      IsSha256(e.IdempotencyKeyHash) && IsSha256(e.PayloadSha256) && IsSha256(e.NonceSha256) &&
                                      e.ExpiresAtUnixSeconds > 0 &&
                                      (!e.Completed || e.CompletedAtUnixSeconds > 0) &&
                                      (!e.Completed || e.ResultPayloadBase64 is null || e.ResultPayloadBase64.Length <= 2_796_208));
    }

    private static void EvictCachedPayloads(AgentCommandLedgerState ledger, AgentCommandLedgerEntry preserve)
    {
        var total = ledger.Entries.Sum(e => e.ResultPayloadBase64?.Length ?? 0);
        // The oldest completed results go first, never the new one. With the 8,388,608 budget, a
        // total of 9,000,000 and an oldest cached result of 700,000 characters, clearing that one
        // leaves 8,300,000 and the loop stops.
        foreach (var stored in ledger.Entries.Where(e => e.Completed && !ReferenceEquals(e, preserve) && e.ResultPayloadBase64 is not null)
                 .OrderBy(e => e.CompletedAtUnixSeconds))
        {
            if (total <= MaximumCachedResultCharacters) break;
            total -= stored.ResultPayloadBase64!.Length;
            stored.ResultPayloadBase64 = null;
        }
        // The total is still over budget with every other cached result cleared, so the new
        // result's cache is dropped and capacity exceeded is reported.
        if (total > MaximumCachedResultCharacters)
        {
            preserve.ResultPayloadBase64 = null;
            throw new AgentMessageProtocolException("COMMAND_LEDGER_CAPACITY_EXCEEDED");
        }
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case, the hex length of a SHA-256 digest.
    /// </summary>
    internal static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
}
