/*
 * Installs a PEM certificate into a Tomcat PKCS12 keystore and reloads the server, using
 * connection settings stored in the vault as JSON under a key built from the site name. Each step
 * except verification starts by loading those settings, and file and process work goes through
 * ITomcatKeystoreOps. Backup records the served thumbprint and copies the keystore. Install
 * rewrites the keystore, reload runs the configured command, and verify compares the served
 * thumbprint. Rollback restores the copy and reloads.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Tomcat;

/// <summary>
/// Shape of the vault JSON. Property names match case-insensitively through JsonOpts, and
/// KeystorePassword also protects the exported PFX.
/// </summary>
public sealed record TomcatConnection(string KeystorePath, string KeystorePassword, string ReloadCommand);

public sealed class TomcatTargetInstaller : ITargetInstaller, IConnectionTester
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly ITomcatKeystoreOps _ops;
    private readonly IPluginVault _vault;

    public TomcatTargetInstaller(ITomcatKeystoreOps ops, IPluginVault vault)
    {
        _ops = ops;
        _vault = vault;
    }

    public string TargetType => "Tomcat";

    /// <summary>
    /// Only b.SiteName is used for the lookup. A JSON null deserializes to null and becomes
    /// InvalidOperationException, while malformed JSON throws from the serializer.
    /// </summary>
    private async Task<TomcatConnection> ConnAsync(TargetBinding b, CancellationToken ct)
    {
        var json = await _vault.Lease.ReadAsync($"tomcat-conn:{b.SiteName}", ct);
        return JsonSerializer.Deserialize<TomcatConnection>(json, JsonOpts)
            ?? throw new InvalidOperationException("Conexión Tomcat inválida en el vault.");
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // The thumbprint is taken before the keystore is copied and is null when the endpoint
        // presents no certificate.
        var thumb = await _ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        _ops.BackupFile(conn.KeystorePath);
        return new InstallBackup($"tomcat:{b.SiteName}", thumb);
    }

    /// <summary>
    /// Writes the keystore only, so the new certificate is not served until ReloadAsync runs. No
    /// copy is made here, so BackupAsync must come first for RollbackAsync to have something to
    /// restore.
    /// </summary>
    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // The private key PEM is fetched from the vault by reference rather than carried in
        // material.
        var key = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        using var keyPair = X509Certificate2.CreateFromPem(material.CertificatePem, key);
        var collection = new X509Certificate2Collection { keyPair };
        // Chain certificates follow the leaf, so the PFX holds leaf, key and intermediates. A null
        // or empty chain leaves only the leaf.
        if (!string.IsNullOrEmpty(material.ChainPem)) collection.ImportFromPem(material.ChainPem);
        // Protected with the vault-held keystore password, so the same password in the connection
        // opens it.
        var pfx = collection.Export(X509ContentType.Pfx, conn.KeystorePassword)
            ?? throw new InvalidOperationException("No se pudo exportar el keystore PKCS12.");
        _ops.WriteFile(conn.KeystorePath, pfx, restrictPermissions: true);
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        await _ops.RunReloadAsync(conn.ReloadCommand, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        try
        {
            // Only the site name affects the vault lookup; the other arguments just fill the
            // binding.
            _ = await ConnAsync(new TargetBinding(string.Empty, TargetType, target.SiteName, target.Hostname, target.Port), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates, but any other failure to read or parse the vault
            // entry is reported as missing local configuration.
            return new ConnectionTestResult(false, "No hay configuración local disponible para este destino.");
        }

        try
        {
            // The check is read-only: it probes TLS but never writes the keystore or runs the
            // reload command.
            var thumbprint = await _ops.GetServedThumbprintAsync(target.Hostname, target.Port, ct);
            return thumbprint is null
                ? new ConnectionTestResult(false, "El endpoint TLS no presentó un certificado.")
                : new ConnectionTestResult(true, "Configuración local y endpoint TLS accesibles; no se ejecutó reload.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type name is reported, not its message.
            return new ConnectionTestResult(false, $"La prueba TLS local falló ({ex.GetType().Name}).");
        }
    }

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // Case is ignored, so "AB12" matches "ab12". A null served thumbprint always fails.
        var ok = served != null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // Restores the .clmbak copy made by BackupFile. If none exists the keystore is left as is,
        // but the reload still runs.
        _ops.RestoreBackup(conn.KeystorePath);
        await _ops.RunReloadAsync(conn.ReloadCommand, ct);
    }
}
