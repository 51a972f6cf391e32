/*
 * Declares the side effects the Tomcat installer relies on: keystore backup, write and restore,
 * running a reload command, and probing the served certificate thumbprint.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Installers.Tomcat;

/// <summary>Operaciones sobre keystore y recarga.</summary>
public interface ITomcatKeystoreOps
{
    void BackupFile(string path);
    void WriteFile(string path, byte[] content, bool restrictPermissions);
    void RestoreBackup(string path);
    Task RunReloadAsync(string command, CancellationToken ct);
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
