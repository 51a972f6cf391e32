/*
 * Opens an SSH connection to the given endpoint and returns it as a remote executor, passing the
 * cancellation token along.
 */
using ControlPlane.Core.Contracts;

namespace Agent.Remote;

public sealed class SshRemoteExecutorFactory : IRemoteExecutorFactory
{
    public Task<IRemoteExecutor> ConnectAsync(RemoteEndpoint endpoint, CancellationToken ct) =>
        SshExecutor.ConnectAsync(endpoint, ct);
}
