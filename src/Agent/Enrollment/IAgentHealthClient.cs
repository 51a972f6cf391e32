using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Enrollment;

/// <summary>
/// Connects to the hub the way the service does and returns the agent id the hub authenticated.
/// </summary>
public interface IAgentHealthClient
{
    Task<Guid> CheckAsync(AgentOptions options, X509Certificate2 identity, CancellationToken ct);
}
