using System;
using System.Net;
using System.Threading.Tasks;
using ControlPlane.Core.Security;

namespace Agent.Transport;

/// <summary>
/// The way one episode reaches the hub. Disposing it closes whatever it opened.
/// </summary>
public interface IAgentTransportSession : IAsyncDisposable
{
    /// <summary>
    /// Proxy the hub connection goes through; <see langword="null"/> keeps the client's default.
    /// </summary>
    IWebProxy? Proxy { get; }

    /// <summary>
    /// The transport declared to the hub at registration and health check.
    /// </summary>
    AgentTransportDescriptor Descriptor { get; }

    /// <summary>
    /// Completes when the transport can no longer carry the episode.
    /// </summary>
    Task Completion { get; }
}
