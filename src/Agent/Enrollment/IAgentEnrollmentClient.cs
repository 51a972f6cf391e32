using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Security;

namespace Agent.Enrollment;

/// <summary>
/// Presents the agent's identity and a one-time enrollment token to the gateway and returns what the
/// control plane assigned to the agent.
/// </summary>
public interface IAgentEnrollmentClient
{
    /// <param name="trustDevServer">Development only: trust the loopback gateway's self-signed certificate.</param>
    Task<AgentEnrollmentReceipt> EnrollAsync(
        Uri gatewayUrl,
        string token,
        string agentName,
        X509Certificate2 identity,
        bool trustDevServer,
        CancellationToken ct);
}
