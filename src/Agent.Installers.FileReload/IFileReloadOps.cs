using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>
/// The host operations an installer or discoverer runs against one target host; disposing releases
/// the session.
/// </summary>
public interface IFileReloadOps : IAsyncDisposable
{
    /// <summary>Uppercase hex SHA-256 of the first certificate in the file; null when the file is absent.</summary>
    Task<string?> ReadThumbprintAsync(string certPath, CancellationToken ct);

    /// <summary>Copies each existing file beside itself with the backup suffix, owner-only.</summary>
    Task BackupFilesAsync(IEnumerable<string> paths, CancellationToken ct);

    Task WriteFileAsync(string path, string content, bool restrictPermissions, CancellationToken ct);

    /// <summary>Puts each file back as it was at backup time, then discards the backups.</summary>
    Task RestoreBackupsAsync(IEnumerable<string> paths, CancellationToken ct);

    /// <summary>Zeroes and deletes each backup, best effort.</summary>
    Task DiscardBackupsAsync(IEnumerable<string> paths, CancellationToken ct);

    /// <summary>Throws when the command exits non-zero.</summary>
    Task RunConfigTestAsync(string command, CancellationToken ct);

    /// <summary>Throws when the command exits non-zero.</summary>
    Task RunReloadAsync(string command, CancellationToken ct);

    /// <summary>Runs a shell command and hands back its exit code and output without judging them.</summary>
    Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct);

    /// <summary>Null when the file does not exist.</summary>
    Task<string?> ReadTextAsync(string path, CancellationToken ct);
}
