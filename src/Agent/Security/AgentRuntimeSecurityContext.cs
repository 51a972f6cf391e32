/*
 * Holds the agent identity from the latest registration receipt behind a lock so threads read and
 * replace it as a whole; GetRequired throws AGENT_IDENTITY_NOT_BOUND before Update and after
 * Clear.
 */
using ControlPlane.Core.Security;

namespace Agent.Security;

public sealed class AgentRuntimeSecurityContext
{
    private readonly object gate = new();
    private AgentRegistrationReceipt? receipt;

    public void Update(AgentRegistrationReceipt value)
    {
        // A receipt with an empty agent or tenant ID is rejected and the previous receipt stays.
        if (value.AgentPublicId == Guid.Empty ||
            value.TenantPublicId == Guid.Empty)
        {
            throw new InvalidOperationException(
                "The control plane returned an incomplete agent identity.");
        }
        lock (gate) { receipt = value; }
    }

    public AgentRegistrationReceipt GetRequired()
    {
        lock (gate)
        {
            return receipt ?? throw new CredentialEnvelopeException(
                "AGENT_IDENTITY_NOT_BOUND");
        }
    }

    public bool IsBound
    {
        get { lock (gate) { return receipt is not null; } }
    }

    public void Clear()
    {
        lock (gate) { receipt = null; }
    }
}
