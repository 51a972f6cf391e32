using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.FileReload;

/// <summary>
/// <see cref="FileReloadExecutionMode.Local"/> gives <see cref="FileReloadOps"/>;
/// <see cref="FileReloadExecutionMode.Ssh"/> gives <see cref="SshFileReloadOps"/> over a session to the
/// connection's management host.
/// </summary>
public sealed class FileReloadOpsFactory(IRemoteExecutorFactory remote) : IFileReloadOpsFactory
{
    public async Task<IFileReloadOps> OpenAsync(FileReloadConnection conn, CancellationToken ct) =>
        conn.ResolvedExecutionMode == FileReloadExecutionMode.Ssh
            ? new SshFileReloadOps(await remote.ConnectAsync(conn.ToRemoteEndpoint(), ct))
            : new FileReloadOps();

    /// <summary>The probe always runs from the agent, whichever host the files live on.</summary>
    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        (await ServedCertificateProbe.ObserveAsync(host, port, ct)).Sha256Thumbprint;
}
