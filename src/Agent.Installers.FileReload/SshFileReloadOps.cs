using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>
/// The <see cref="FileReloadOps"/> operations run on the management host over one SSH session: the same
/// backup suffix, the same file semantics and the same shell commands, with each path single-quoted.
/// </summary>
public sealed class SshFileReloadOps(IRemoteExecutor remote) : IFileReloadOps
{
    public async Task<string?> ReadThumbprintAsync(string certPath, CancellationToken ct)
    {
        var pem = await remote.DownloadTextAsync(certPath, ct);
        if (pem is null)
            return null;
        using var cert = X509Certificate2.CreateFromPem(pem);
        return Convert.ToHexString(SHA256.HashData(cert.RawData));
    }

    /// <summary>
    /// <c>cp -p</c> carries the mode over as <see cref="File.Copy(string, string, bool)"/> does, and the copy
    /// is then narrowed to owner read/write; a stale backup of a file that does not exist is removed.
    /// </summary>
    public async Task BackupFilesAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        foreach (var path in paths)
        {
            var (file, backup) = (Quote(path), Quote(path + FileReloadOps.BackupSuffix));
            await RunCheckedAsync("backup",
                $"if [ -f {file} ]; then cp -p {file} {backup} && chmod 0600 {backup}; elif [ -f {backup} ]; then rm -f {backup}; fi", ct);
        }
    }

    public Task WriteFileAsync(string path, string content, bool restrictPermissions, CancellationToken ct)
        => remote.UploadTextAsync(path, content, restrictPermissions, ct);

    /// <summary>A backup is copied back; with no backup the file did not exist before, so it is removed.</summary>
    public async Task RestoreBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        var snapshot = paths as ICollection<string> ?? paths.ToList();
        foreach (var path in snapshot)
        {
            var (file, backup) = (Quote(path), Quote(path + FileReloadOps.BackupSuffix));
            await RunCheckedAsync("restore",
                $"if [ -f {backup} ]; then cp -p {backup} {file}; elif [ -f {file} ]; then rm -f {file}; fi", ct);
        }

        await DiscardBackupsAsync(snapshot, ct);
    }

    /// <summary>
    /// Each backup is overwritten in place with as many zero bytes as it holds, synced, and only then
    /// deleted; a failure leaves it in place and is not reported.
    /// </summary>
    public async Task DiscardBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        foreach (var path in paths)
        {
            var backup = Quote(path + FileReloadOps.BackupSuffix);
            await remote.RunAsync(
                $"if [ -f {backup} ]; then head -c \"$(wc -c < {backup})\" /dev/zero | dd of={backup} conv=notrunc,fsync 2>/dev/null && rm -f {backup}; fi", ct);
        }
    }

    public Task RunConfigTestAsync(string command, CancellationToken ct) => RunCheckedAsync("config test", command, ct);

    public Task RunReloadAsync(string command, CancellationToken ct) => RunCheckedAsync("reload", command, ct);

    public Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct) => remote.RunAsync(command, ct);

    public Task<string?> ReadTextAsync(string path, CancellationToken ct) => remote.DownloadTextAsync(path, ct);

    public ValueTask DisposeAsync() => remote.DisposeAsync();

    /// <summary>A non-zero exit throws, as it does for the local ops.</summary>
    private async Task RunCheckedAsync(string what, string command, CancellationToken ct)
    {
        var result = await remote.RunAsync(command, ct);
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"{what} command failed with exit code {result.ExitCode}");
    }

    /// <summary>POSIX single-quoting: each embedded quote becomes '\''.</summary>
    private static string Quote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
}
