/*
 * Builds a vault key from a target type and site name, reads that entry from the vault lease, and
 * parses it as a connection, throwing when parsing returns null.
 */
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

internal static class FileReloadConnectionSource
{
    /// <summary>
    /// The target type is lowercased and the site name kept as given, so ("Apache", "www") gives
    /// "apache-conn:www".
    /// </summary>
    public static string VaultKey(string targetType, string siteName)
        => $"{targetType.ToLowerInvariant()}-conn:{siteName}";

    public static async Task<FileReloadConnection> ReadAsync(
        IPluginVault vault, string targetType, string siteName, CancellationToken ct)
    {
        var key = VaultKey(targetType, siteName);
        return FileReloadConnection.FromVaultJson(await vault.Lease.ReadAsync(key, ct))
            ?? throw new InvalidOperationException($"Conexión FileReload inválida en el vault para '{key}'.");
    }
}
