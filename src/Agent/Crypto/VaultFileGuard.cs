using Microsoft.Extensions.Logging;

namespace Agent.Crypto;

/// <summary>
/// Puts the vault folder back in the shape the vault writes it: only its owner may enter or read it,
/// and no temporary file of an interrupted write is left behind. Each change is logged.
/// </summary>
public static class VaultFileGuard
{
    /// <summary>A temporary younger than this may belong to a write still in progress in another process.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);

    public static void CloseAndReport(string vaultDirectory, ILogger logger, Func<DateTimeOffset> clock)
    {
        var directory = AgentSecretStoreFactory.ResolveVaultDirectory(vaultDirectory);
        if (!Directory.Exists(directory))
        {
            return;
        }

        // En Windows se hereda el ACL de la carpeta.
        if (!OperatingSystem.IsWindows())
        {
            const UnixFileMode file = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            Close(directory, file | UnixFileMode.UserExecute, logger);
            foreach (var path in Directory.EnumerateFiles(directory))
            {
                Close(path, file, logger);
            }
        }

        var now = clock();
        foreach (var temp in Directory.EnumerateFiles(directory, ".*.tmp"))
        {
            var age = now - File.GetLastWriteTimeUtc(temp);
            if (age >= StaleAfter)
            {
                File.Delete(temp);
                logger.LogWarning(
                    "Se borró {Fichero} del vault: quedó de una escritura interrumpida hace {Minutos:n0} min.",
                    Path.GetFileName(temp), age.TotalMinutes);
            }
        }
    }

    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static void Close(string path, UnixFileMode owner, ILogger logger)
    {
        var mode = File.GetUnixFileMode(path);
        if ((mode & ~owner) != 0)
        {
            File.SetUnixFileMode(path, mode & owner);
            logger.LogWarning(
                "{Ruta} del vault estaba abierto a otros usuarios ({Modo}); se cerró a su dueño.", path, mode);
        }
    }
}
