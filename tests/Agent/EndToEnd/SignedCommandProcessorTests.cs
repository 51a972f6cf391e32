/*
 * Checks which signed commands AgentSignedCommandProcessor refuses before its handler runs, and
 * what it returns for a resent one. The test class is itself the command handler, so the runs
 * counter shows how many envelopes actually executed. Each test gets a processor with three parts:
 * a ledger kept in a secret store over a fresh temp directory, a runtime context holding a receipt
 * with the command key's descriptor, and resultKey for signing results. Every envelope is built by
 * Sign and passed through RunAsync, which verifies the result signature before decoding.
 */
using System.Security.Cryptography;
using Agent.Crypto;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR.Client;

namespace Agent.Tests;

/// <summary>What the agent refuses in a signed command before (or instead of) running it.</summary>
public sealed class SignedCommandProcessorTests : IDisposable, IAgentCommandHandler
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own empty ledger
    /// directory, and Dispose deletes it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("ledger-").FullName;
    private readonly AgentMessageSigningKey commandKey = AgentMessageSigningKey.CreateEphemeral(DateTimeOffset.UtcNow);
    private readonly AgentMessageSigningKey resultKey = AgentMessageSigningKey.CreateEphemeral(DateTimeOffset.UtcNow);
    private readonly AgentRegistrationReceipt receipt;
    private readonly AgentSignedCommandProcessor processor;
    /// <summary>
    /// Incremented only by HandleAsync, so it counts the envelopes that reached execution rather
    /// than those the processor refused.
    /// </summary>
    private int runs;

    public SignedCommandProcessorTests()
    {
        // The tenant and agent ids are random, and Sign copies both into every envelope, so the
        // envelopes address this agent under commandKey.
        receipt = new(Guid.NewGuid(), Guid.NewGuid(), AgentMessageProtocol.Version, commandKey.Descriptor);
        var runtime = new AgentRuntimeSecurityContext();
        runtime.Update(receipt);
        // The processor calls back into this class to execute commands and signs its results with
        // resultKey, which RunAsync checks against.
        processor = new AgentSignedCommandProcessor(this, new AesGcmFileSecretStore(dir), runtime, resultKey);
    }

    public void Dispose()
    {
        commandKey.Dispose();
        resultKey.Dispose();
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// Each run returns a payload numbered by the counter, for example "run 1" on the first run. A
    /// second result carrying the same text proves the stored outcome was replayed rather than
    /// produced by a new run.
    /// </summary>
    public Task<AgentCommandResult> HandleAsync(AgentCommand command, CancellationToken ct)
        => Task.FromResult(AgentCommandResult.Ok() with { PayloadJson = "run " + Interlocked.Increment(ref runs) });

    [Fact]
    public async Task ResentEnvelopeGetsTheStoredOutcomeWithoutRunningAgain()
    {
        // The same envelope is sent twice, so the message id, sequence, nonce and idempotency key
        // all repeat.
        var envelope = Sign(1);
        var first = await RunAsync(envelope);
        var second = await RunAsync(envelope);

        Assert.Equal(1, runs);
        Assert.True(second.Success);
        Assert.Equal(first.PayloadJson, second.PayloadJson);
    }

    [Fact]
    public async Task SequenceReplayedUnderAnotherIdempotencyKeyIsRefused()
    {
        await RunAsync(Sign(1));
        // A second Sign(1) repeats sequence 1 but carries a new message id, nonce and idempotency
        // key, so only the sequence check can catch it.
        var replayed = await RunAsync(Sign(1));

        Assert.Equal(1, runs);
        Assert.Equal("COMMAND_SEQUENCE_REPLAYED", replayed.Error);
    }

    /// <summary>A message id already in the ledger is refused, so the ledger keeps each once and the next command runs.</summary>
    [Fact]
    public async Task MessageIdReplayedUnderAnotherSequenceIsRefused()
    {
        var first = Sign(1);
        await RunAsync(first);
        // This envelope reuses the first message id with a new sequence 2. Sequence 3 then still
        // runs, which brings runs to 2 and shows the refusal did not consume or block the
        // sequence.
        var replayed = await RunAsync(Sign(2, first.MessageId));
        var next = await RunAsync(Sign(3));

        Assert.Equal("COMMAND_MESSAGE_REPLAYED", replayed.Error);
        Assert.True(next.Success, next.Error);
        Assert.Equal(2, runs);
    }

    /// <summary>The synchronizer runs a queued command only while its lease is within its queue expiry.</summary>
    [Fact]
    public async Task AQueuedCommandPastItsQueueExpiryDoesNotRun()
    {
        // The queue store shares the processor's directory but is a separate store instance.
        var store = new AgentOfflineQueueStore(new AesGcmFileSecretStore(dir), new());
        var now = DateTimeOffset.UtcNow;
        // Two inbox entries: the first expired a minute ago and the second expires in ten minutes,
        // so only the second should reach the handler.
        await store.AddInboxAsync(new(AgentOfflineQueueProtocol.Version, [
            new(Guid.NewGuid(), Sign(1), now.AddMinutes(-1).ToUnixTimeSeconds()),
            new(Guid.NewGuid(), Sign(2), now.AddMinutes(10).ToUnixTimeSeconds())]), now, default);
        // The hub connection is built but never started; the synchronizer only receives it as an
        // argument.
        await using var hub = new HubConnectionBuilder().WithUrl("http://127.0.0.1:9/agents").Build();

        await new AgentOfflineQueueSynchronizer(processor, store, new()).SynchronizeOnceAsync(hub, default);

        Assert.Equal(1, runs);
        // Null means the inbox is empty, so the expired entry was removed rather than left queued.
        Assert.Null(await store.GetNextInboxAsync(now, default));
    }

    [Fact]
    public async Task TamperedSignatureIsRefused()
    {
        var envelope = Sign(1);
        var signature = Convert.FromBase64String(envelope.SignatureBase64);
        // Flipping the lowest bit of the first byte invalidates the signature while keeping the
        // same length and valid base64.
        signature[0] ^= 1;
        var result = await RunAsync(envelope with { SignatureBase64 = Convert.ToBase64String(signature) });

        Assert.Equal(0, runs);
        Assert.Equal("COMMAND_SIGNATURE_INVALID", result.Error);
    }

    /// <summary>Signs a fresh generateCsr command as the control plane does: new message id, nonce and idempotency key.</summary>
    private SignedAgentCommandEnvelope Sign(long sequence, Guid? messageId = null)
    {
        var command = new GenerateCsrCommand(["shop.example"], "ECDSA-P256");
        // Issued-at is the current Unix time and the expiry is 600 seconds later, so envelopes are
        // valid for ten minutes.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return commandKey.SignCommand(new(AgentMessageProtocol.Version, AgentMessageProtocol.Algorithm, commandKey.Descriptor.KeyId,
            receipt.TenantPublicId, receipt.AgentPublicId, messageId ?? Guid.NewGuid(), sequence, now, now + 600,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), command.IdempotencyKey,
            AgentMessageProtocol.CommandType(command), Convert.ToBase64String(AgentMessageProtocol.SerializeCommand(command)), ""));
    }

    /// <summary>Runs the envelope and checks the agent's result signature before decoding it.</summary>
    private async Task<AgentCommandResult> RunAsync(SignedAgentCommandEnvelope envelope)
    {
        var signed = await processor.HandleAsync(envelope, default);
        // Refusals are signed results too, so every outcome, including error results, must verify
        // against resultKey.
        Assert.True(AgentMessageProtocol.VerifyResultSignature(signed, resultKey.Descriptor));
        return AgentMessageProtocol.DeserializeResult(Convert.FromBase64String(signed.ResultPayloadBase64));
    }
}
