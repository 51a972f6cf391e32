/*
 * Carries out the filesystem and process side of keystore installation. Backups sit beside the
 * keystore as the same path plus ".clmbak". Writes restrict permissions on non-Windows systems
 * when asked, reloads run a shell command that must exit with zero, and served thumbprints come
 * from a shared TLS probe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Installers.Tomcat;

public sealed class TomcatKeystoreOps : ITomcatKeystoreOps
{
    public void BackupFile(string path)
    {
        // A missing keystore is skipped, leaving no copy for RestoreBackup. An existing copy is
        // overwritten, so only the latest backup remains.
        if (File.Exists(path)) File.Copy(path, path + ".clmbak", overwrite: true);
    }

    public void WriteFile(string path, byte[] content, bool restrictPermissions)
    {
        if (restrictPermissions && !OperatingSystem.IsWindows())
        {
            // FileMode.Create truncates an existing keystore. A new one is created owner read/write
            // only, and an existing one is narrowed to that before any bytes are written.
            using var stream = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            stream.Write(content);
        }
        else
        {
            // On Windows, or without restriction, the file keeps default permissions and its
            // contents are replaced wholesale.
            File.WriteAllBytes(path, content);
        }
    }

    public void RestoreBackup(string path)
    {
        var backup = path + ".clmbak";
        if (File.Exists(backup)) File.Copy(backup, path, overwrite: true);
    }

    public async Task RunReloadAsync(string command, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh",
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
        // The whole command is one shell argument, so it may contain pipes or several commands.
        psi.ArgumentList.Add(command);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("no se pudo iniciar el reload: " + command);
        // Stderr is drained before waiting for exit so a full pipe cannot block the child. Stdout
        // is not redirected.
        var stderr = await p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        // A nonzero exit throws with the captured stderr included.
        if (p.ExitCode != 0) throw new InvalidOperationException($"reload '{command}' terminó con código {p.ExitCode}: {stderr}");
    }

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ControlPlane.Core.Security.ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
