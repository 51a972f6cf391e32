using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.NetScaler;

// La conexión de gestión se lee del PluginVaultLease bajo la clave "netscaler-conn:{siteName}".
// Join key: SiteName = sslcertkey nativo compartido entre VIPs.
// Artefacto en disco: los archivos cert/key bajo /nsconfig/ssl + su huella y
// los nombres de archivo PREVIOS nos permiten restaurar el vínculo de forma idempotente.
public sealed class NetScalerTargetInstaller : ITargetInstaller, IConnectionTester
{
    private readonly INetScalerNitroClient _client;
    private readonly IPluginVault _vault;
    /// <summary>
    /// Case-insensitive, so the vault JSON may use camelCase keys for the record's properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public NetScalerTargetInstaller(INetScalerNitroClient client, IPluginVault vault)
    {
        _client = client;
        _vault = vault;
    }

    public string TargetType => "NetScaler";

    /// <summary>
    /// A JSON "null" yields null and is turned into an exception. Malformed JSON throws from the
    /// deserializer.
    /// </summary>
    private async Task<NetScalerConnection> ConnAsync(string siteName, CancellationToken ct) =>
        JsonSerializer.Deserialize<NetScalerConnection>(
            await _vault.Lease.ReadAsync($"netscaler-conn:{siteName}", ct), JsonOpts)
        ?? throw new InvalidOperationException("Conexión NetScaler inválida en el vault.");

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);

        // Unlike the client, a missing certkey is an error here, so no backup reference is
        // produced for it.
        var current = await _client.GetCertKeyAsync(conn, b.SiteName, ct)
                      ?? throw new InvalidOperationException($"sslcertkey '{b.SiteName}' no encontrado.");

        // Serializamos los nombres de archivo PREVIOS dentro de la referencia de backup para
        // poder restaurarlos exactamente en el Rollback (set-only, relink):
        //   "netscaler:{certKey}:{previousCertFile}:{previousKeyFile}"
        return new InstallBackup(
            $"netscaler:{b.SiteName}:{current.Files.CertFile}:{current.Files.KeyFile}",
            current.Thumbprint);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var key = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);

        // Nombre de archivo determinista y único por cert (evita colisión con el previo).
        using var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(material.CertificatePem);
        // SHA-256 of the DER bytes as uppercase hex. With site "web" and a prefix of
        // "3F2A9C01B4D7", the files are web-3F2A9C01B4D7.crt and .key. The same certificate always
        // maps to the same names.
        var thumb = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cert.RawData));
        var uploadName = $"{b.SiteName}-{thumb[..12]}";

        var files = await _client.UploadCertAndKeyAsync(conn, uploadName, material.CertificatePem, key, ct);

        // Re-apunta el certkey existente a los archivos subidos.
        await _client.UpdateCertKeyAsync(conn, b.SiteName, files, ct);
    }

    /// <summary>
    /// Nothing to do here. The certkey is already re-pointed by InstallAsync.
    /// </summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) =>
        Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // A null served value never matches. Case is ignored because ToHexString yields uppercase.
        var match = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(match, served, match ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // El BackupReference tiene el formato "netscaler:{certKey}:{previousCertFile}:{previousKeyFile}".
        // Restauramos los archivos de cert/key previos del certkey (set-only relink).
        var parts = backup.BackupReference.Split(':');
        // A malformed reference returns without error and without restoring anything.
        if (parts.Length < 4) return; // referencia inválida — no se puede restaurar

        // parts[0]="netscaler", parts[1]=certKeyName, parts[2]=previousCertFile, parts[3]=previousKeyFile
        var conn = await ConnAsync(b.SiteName, ct);
        // The certkey name comes from the binding. parts[1] is not used.
        await _client.UpdateCertKeyAsync(conn, b.SiteName, new NetScalerFileRef(parts[2], parts[3]), ct);
    }

    /// <summary>
    /// Cancellation propagates. Every other failure becomes a failed result instead of an
    /// exception.
    /// </summary>
    async Task<ControlPlane.Core.Contracts.ConnectionTestResult> ControlPlane.Core.Contracts.IConnectionTester.TestAsync(
        ControlPlane.Core.Contracts.ConnectionTestTarget target, CancellationToken ct)
    {
        NetScalerConnection conn;
        // Any vault or parse failure is reported as no connection configured.
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new(false, "No hay conexión configurada para este destino."); }

        try { await _client.TestConnectionAsync(conn, ct); return new(true, "Conexión OK."); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new(false, ex.Message); }
    }
}
