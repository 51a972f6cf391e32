using System.Net;
using System.Threading.Tasks;
using ControlPlane.Core.Security;

namespace Agent.Transport;

/// <summary>
/// The direct transport: the hub connection opens its own mTLS connection, so there is nothing to
/// set up, nothing that can fail on its own, and nothing to close.
/// </summary>
public sealed class DirectMtlsTransportSession : IAgentTransportSession
{
    public IWebProxy? Proxy => null;

    public AgentTransportDescriptor Descriptor => AgentTransportDescriptor.DirectMtls;

    /// <summary>
    /// Never completes: the episode ends by the hub connection, not by this transport.
    /// </summary>
    public Task Completion { get; } = new TaskCompletionSource().Task;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
