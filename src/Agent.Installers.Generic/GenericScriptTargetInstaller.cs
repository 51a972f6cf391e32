/*
 * Installs certificates on a "Generic" target by running a locally configured command for each
 * phase. The command, its arguments and working directory come from JSON read through the vault
 * under "generic-conn:" plus the site name. Install writes the key, certificate, chain and full
 * chain to temp files, passes their paths and the target details to the command as CLM_*
 * environment variables, and deletes the files afterward. Backup, verify and the connection test
 * never run the command; they read the thumbprint the TLS endpoint serves. Rollback runs the
 * command again with phase "rollback", adding the earlier thumbprint when the backup captured one.
 */
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Generic;

/// <summary>Conexión Generic guardada en el vault bajo la referencia generic-conn:{site}.</summary>
public sealed record GenericScriptConnection(string Command, IReadOnlyList<string> Args,
                                             string WorkingDirectory);

/// <summary>Operaciones de proceso/FS/TLS del plugin Generic.</summary>
public interface IGenericScriptOps
{
    string WriteTempFile(string content, bool restrictPermissions);
    void DeleteFile(string path);
    Task RunAsync(string command, IReadOnlyList<string> args,
                  IReadOnlyDictionary<string, string> env, string workingDirectory,
                  CancellationToken ct);
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

/// <summary>
/// Instalador que deja el material en ficheros temporales y ejecuta un comando local
/// configurado para cada fase (install, reload, rollback).
/// </summary>
public sealed class GenericScriptTargetInstaller : ITargetInstaller, IConnectionTester
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON keys bind to the record's PascalCase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private IGenericScriptOps ops;

    private IPluginVault vault;

    public GenericScriptTargetInstaller(IGenericScriptOps ops, IPluginVault vault) { this.ops = ops; this.vault = vault; }

    public string TargetType => "Generic";

    /// <summary>
    /// A stored value of JSON null deserializes to null and is turned into this exception.
    /// Malformed JSON throws from Deserialize itself.
    /// </summary>
    private async Task<GenericScriptConnection> ConnAsync(TargetBinding b, CancellationToken ct)
        => JsonSerializer.Deserialize<GenericScriptConnection>(
               await vault.Lease.ReadAsync("generic-conn:" + b.SiteName, ct), JsonOpts)
           ?? throw new InvalidOperationException("Conexión Generic inválida en el vault para 'generic-conn:" + b.SiteName + "'.");

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        // The backup keeps only the served thumbprint. It is null when no certificate was
        // presented, and rollback then leaves CLM_PREVIOUS_THUMBPRINT unset.
        string? thumb = await ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        return new InstallBackup("generic:" + b.SiteName, thumb);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        GenericScriptConnection conn = await ConnAsync(b, ct);
        // The private key is read from the vault through its location reference. Of the four
        // files, only the key file is written with owner-only permissions.
        string key = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        string keyPath = ops.WriteTempFile(key, restrictPermissions: true);
        string certPath = ops.WriteTempFile(material.CertificatePem, restrictPermissions: false);
        string chainPath = ops.WriteTempFile(material.ChainPem, restrictPermissions: false);
        // The full chain is the leaf PEM, a newline, and then the chain PEM.
        string fullchainPath = ops.WriteTempFile(material.CertificatePem + "\n" + material.ChainPem, restrictPermissions: false);
        try
        {
            await RunPhaseAsync(conn, "install", b, ct, new Dictionary<string, string>
            {
                ["CLM_KEY_PATH"] = keyPath, ["CLM_CERT_PATH"] = certPath,
                ["CLM_CHAIN_PATH"] = chainPath, ["CLM_FULLCHAIN_PATH"] = fullchainPath,
            });
        }
        finally
        {
            // All four files are deleted whether the command succeeds, fails or is cancelled.
            ops.DeleteFile(keyPath); ops.DeleteFile(certPath);
            ops.DeleteFile(chainPath); ops.DeleteFile(fullchainPath);
        }
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
    {
        GenericScriptConnection conn = await ConnAsync(b, ct);
        await RunPhaseAsync(conn, "reload", b, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        try
        {
            // A binding with an empty first field is built only so that ConnAsync can be reused.
            // Getting past this call means the configuration exists and parses.
            await ConnAsync(new TargetBinding("", TargetType, target.SiteName, target.Hostname, target.Port), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here; it propagates instead of being reported as a failed
            // test.
            return new ConnectionTestResult(false, "No hay configuración local disponible para este destino.");
        }

        try
        {
            string? thumbprint = await ops.GetServedThumbprintAsync(target.Hostname, target.Port, ct);
            return thumbprint is null
                ? new ConnectionTestResult(false, "El endpoint TLS no presentó un certificado.")
                : new ConnectionTestResult(true, "Configuración local y endpoint TLS accesibles; script no ejecutado.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "La prueba TLS local falló (" + ex.GetType().Name + ").");
        }
    }

    public async Task<VerifyResult> VerifyAsync(TargetBinding b,
        ExpectedCertificate expected, CancellationToken ct)
    {
        string? thumb = await ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // Thumbprints are compared ignoring case, so hex digits in either case match. A null
        // served thumbprint always fails.
        bool ok = thumb is not null &&
                  string.Equals(thumb, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        // On a mismatch the detail reads, for example, "served=AB… expected=CD…". When nothing was
        // served, the served part is empty.
        return new VerifyResult(ok, thumb, ok ? null : "served=" + thumb + " expected=" + expected.Sha256Thumbprint);
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        GenericScriptConnection conn = await ConnAsync(b, ct);
        // When the backup has no previous thumbprint, no extra variables are passed and the
        // command sees only the base set.
        await RunPhaseAsync(conn, "rollback", b, ct,
                            backup.PreviousThumbprint is null ? null
                            : new Dictionary<string, string> { ["CLM_PREVIOUS_THUMBPRINT"] = backup.PreviousThumbprint });
    }

    private Task RunPhaseAsync(GenericScriptConnection conn, string phase, TargetBinding b,
                               CancellationToken ct, Dictionary<string, string>? extra = null)
    {
        // Every phase gets these base variables. Entries in extra with the same name overwrite
        // them.
        var env = new Dictionary<string, string>
        {
            ["CLM_PHASE"] = phase,
            ["CLM_SITE"] = b.SiteName,
            ["CLM_HOSTNAME"] = b.Hostname,
            ["CLM_PORT"] = b.Port.ToString(),
        };
        if (extra is not null) foreach (var kv in extra) env[kv.Key] = kv.Value;
        // A connection whose JSON has null args runs the command with an empty argument list.
        return ops.RunAsync(conn.Command, conn.Args ?? Array.Empty<string>(), env,
                            conn.WorkingDirectory, ct);
    }
}
