using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>
/// Opérations hôte locales du plugin : sauvegarde, écriture et restauration de fichiers, et exécution des
/// commandes de test de configuration, de rechargement et de probe via le shell. La commande est transmise au
/// shell comme un argument unique. Les écritures de fichiers restent des opérations ciblées.
/// </summary>
public sealed class FileReloadOps : IFileReloadOps
{
    internal const string BackupSuffix = ".clmbak";

    public Task<string?> ReadThumbprintAsync(string certPath, CancellationToken ct)
    {
        if (!File.Exists(certPath))
            return Task.FromResult<string?>(null);
        // Only the first PEM certificate in the file is read; the thumbprint is the uppercase hex
        // SHA-256 of its DER bytes.
        using var cert = X509Certificate2.CreateFromPem(File.ReadAllText(certPath));
        return Task.FromResult<string?>(Convert.ToHexString(SHA256.HashData(cert.RawData)));
    }

    public Task BackupFilesAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        foreach (var path in paths)
        {
            // The backup sits beside the original with a fixed suffix, so restore and discard find
            // it from the original path alone.
            var backup = path + BackupSuffix;
            if (File.Exists(path))
            {
                // Overwriting replaces any earlier backup, so the backup always reflects the state
                // just before this write.
                File.Copy(path, backup, overwrite: true);
                // The copy is narrowed to owner read/write because it may hold the same sensitive
                // content as the original.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(backup, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            else if (File.Exists(backup))
            {
                // Absence d'état original observée avant la première modification : retirer tout résidu d'un
                // rollback antérieur afin que la restauration ne puisse pas ressusciter un ancien état.
                File.Delete(backup);
            }
        }

        return Task.CompletedTask;
    }

    public Task WriteFileAsync(string path, string content, bool restrictPermissions, CancellationToken ct)
    {
        if (!restrictPermissions || OperatingSystem.IsWindows())
        {
            File.WriteAllText(path, content);
            return Task.CompletedTask;
        }

        // A new file is created owner read/write only and an existing one is narrowed before any
        // content is written; FileMode.Create truncates an existing file.
        using var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        using var writer = new StreamWriter(stream);
        writer.Write(content);
        return Task.CompletedTask;
    }

    public Task RestoreBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        // The sequence is materialised once because it is walked twice, here and again when
        // backups are discarded.
        var snapshot = paths as ICollection<string> ?? paths.ToList();
        foreach (var path in snapshot)
        {
            var backup = path + BackupSuffix;
            if (File.Exists(backup))
            {
                // A backup means the file existed before the change, so its content is copied
                // back.
                File.Copy(backup, path, overwrite: true);
            }
            else if (File.Exists(path))
            {
                // No backup means the file did not exist before the change, so the created file is
                // removed to return to that absent state.
                File.Delete(path);
            }
        }

        return DiscardBackupsAsync(snapshot, ct);
    }

    /// <summary>
    /// Retire la copie de sauvegarde avec un best-effort d'écrasement avant suppression. Si l'écrasement ou la
    /// suppression échoue pour une erreur d'E/S ou un accès refusé, la copie est laissée en place.
    /// </summary>
    /// <param name="paths">Chemins de fichiers originaux dont la copie de sauvegarde sera retirée (le suffixe est ajouté).</param>
    public Task DiscardBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        foreach (var path in paths)
        {
            var backup = path + BackupSuffix;
            try
            {
                if (!File.Exists(backup))
                    continue;
                var length = new FileInfo(backup).Length;
                if (length > 0)
                {
                    using var stream = new FileStream(backup, FileMode.Open, FileAccess.Write, FileShare.None);
                    // The buffer is capped at 64 KiB; a 150 000-byte backup is overwritten in
                    // three writes of 65 536, 65 536 and 18 928 bytes.
                    var zeros = new byte[Math.Min(length, 64 * 1024)];
                    var remaining = length;
                    while (remaining > 0)
                    {
                        var write = (int)Math.Min(zeros.Length, remaining);
                        stream.Write(zeros, 0, write);
                        remaining -= write;
                    }

                    // Flushing to disk makes the zeroes reach storage before the file is deleted.
                    stream.Flush(flushToDisk: true);
                }

                File.Delete(backup);
            }
            catch (IOException)
            {
                // Impossible d'écraser ou d'accéder à la copie de sauvegarde : abandonner silencieusement.
            }
            catch (UnauthorizedAccessException)
            {
                // Idem : accès refusé à la copie de sauvegarde.
            }
        }

        return Task.CompletedTask;
    }

    public Task RunConfigTestAsync(string command, CancellationToken ct) => RunAsync("config test", command, ct);

    public Task RunReloadAsync(string command, CancellationToken ct) => RunAsync("reload", command, ct);

    public async Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        startInfo.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
        startInfo.ArgumentList.Add(command);
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("probe command could not be started");
        // Both streams are drained concurrently so a full stderr pipe cannot block the child while
        // stdout is read.
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        await Task.WhenAll(stdout, stderr);
        await process.WaitForExitAsync(ct);
        return new RemoteCommandResult(process.ExitCode, await stdout, await stderr);
    }

    public Task<string?> ReadTextAsync(string path, CancellationToken ct)
        => Task.FromResult(File.Exists(path) ? File.ReadAllText(path) : null);

    private static async Task RunAsync(string what, string command, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh",
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        startInfo.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
        startInfo.ArgumentList.Add(command);
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"{what} command could not be started");
        // Stderr is redirected and drained so the child cannot block on a full pipe; its text is
        // not used, and only the exit code decides success.
        await process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        // A non-zero exit throws, so a failed config test or reload aborts the caller's flow.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{what} command failed with exit code {process.ExitCode}");
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
