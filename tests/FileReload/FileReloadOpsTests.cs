using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Agent.Installers.FileReload;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload.Tests;

/// <summary>Runs real shell commands, as the agent does on its Linux hosts.</summary>
[UnsupportedOSPlatform("windows")]
public class FileReloadOpsTests
{
    /// <summary>
    /// Backs up an existing certificate and an absent key (with a stale backup from an earlier run),
    /// writes both, and restores: the certificate comes back, the key is removed again, no backup is left.
    /// </summary>
    [Theory, InlineData("Local"), InlineData("Ssh")]
    public async Task BackupWriteRestoreRoundTrips(string mode)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The apostrophe in the path is there to check that file names are quoted for the shell.
        var (cert, key) = (Path.Combine(dir, "it's.pem"), Path.Combine(dir, "key.pem"));
        using var rsa = RSA.Create(2048);
        using var old = new CertificateRequest("CN=old", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(cert, old.ExportCertificatePem());
        // The key is absent, so its backup must record that absence. The stale backup from an
        // earlier run must not come back as the key.
        File.WriteAllText(key + ".clmbak", "stale");
        await using var ops = await new FileReloadOpsFactory(new ShellSession()).OpenAsync(Conn(mode), default);

        await ops.BackupFilesAsync([cert, key], default);
        // Backups are readable and writable by the owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(cert + ".clmbak"));
        await ops.WriteFileAsync(cert, "new", false, default);
        await ops.WriteFileAsync(key, "new", true, default);
        await ops.RestoreBackupsAsync([cert, key], default);

        // The thumbprint is uppercase hex SHA-256 of the DER certificate.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(old.RawData)), await ops.ReadThumbprintAsync(cert, default));
        Assert.False(File.Exists(key));
        // After the restore no backup file is left, only the original certificate.
        Assert.Equal([cert], Directory.GetFiles(dir));
    }

    [Theory, InlineData("Local"), InlineData("Ssh")]
    public async Task FailedReloadThrows(string mode)
    {
        await using var ops = await new FileReloadOpsFactory(new ShellSession()).OpenAsync(Conn(mode), default);

        // A non-zero exit of the reload command throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ops.RunReloadAsync("exit 3", default));
    }

    /// <summary>
    /// ShellSession ignores the endpoint, so the SSH host, port, user and fingerprint only have to
    /// pass as configuration; they are never checked against a server.
    /// </summary>
    private static FileReloadConnection Conn(string mode) => new(null, null, null, "true")
    {
        ExecutionMode = mode,
        ManagementHost = "mgmt.example.test",
        ManagementPort = "2222",
        SshUsername = "deploy",
        SshHostKeyFingerprint = "SHA256:" + Convert.ToBase64String(new byte[32]),
    };

    /// <summary>An SSH session to this machine: runs commands in the local shell.</summary>
    private sealed class ShellSession : IRemoteExecutorFactory, IRemoteExecutor
    {
        private readonly FileReloadOps local = new();

        public Task<IRemoteExecutor> ConnectAsync(RemoteEndpoint endpoint, CancellationToken ct) => Task.FromResult<IRemoteExecutor>(this);

        public Task<RemoteCommandResult> RunAsync(string command, CancellationToken ct) => local.RunProbeAsync(command, ct);
        public Task UploadTextAsync(string path, string content, bool restrictPermissions, CancellationToken ct) =>
            local.WriteFileAsync(path, content, restrictPermissions, ct);
        public Task<string?> DownloadTextAsync(string path, CancellationToken ct) => local.ReadTextAsync(path, ct);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
