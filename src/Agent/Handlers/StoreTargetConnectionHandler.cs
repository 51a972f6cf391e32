/*
 * Wraps a single processor call so that the result is Ok, the CredentialEnvelopeException's own
 * code, or the generic CONNECTION_STORE_FAILED.
 */
using Agent.Security;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// Stores a target connection's credential envelope through
/// <see cref="AgentCredentialEnvelopeProcessor"/>; failures return only an error code.
/// </summary>
public sealed class StoreTargetConnectionHandler
{
    private readonly AgentCredentialEnvelopeProcessor processor;

    public StoreTargetConnectionHandler(AgentCredentialEnvelopeProcessor processor)
    {
        this.processor = processor;
    }

    public async Task<AgentCommandResult> HandleAsync(StoreTargetConnectionCommand cmd, CancellationToken ct)
    {
        try
        {
            await processor.StoreAsync(cmd, ct);
            return AgentCommandResult.Ok(new AgentStepResult("StoreConnection", true));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a failure code, so the caller sees
            // the operation as canceled.
            throw;
        }
        catch (CredentialEnvelopeException cex)
        {
            return AgentCommandResult.Fail(cex.Code);
        }
        catch (Exception)
        {
            // The exception is discarded, so no message text reaches the result.
            return AgentCommandResult.Fail("CONNECTION_STORE_FAILED");
        }
    }
}
