using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.DigitalOcean;

public sealed class DigitalOceanTargetInstaller : ITargetInstaller, IConnectionTester
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly IDigitalOceanClient _client;
    private readonly IPluginVault _vault;

    public DigitalOceanTargetInstaller(IDigitalOceanClient client, IPluginVault vault)
    {
        _client = client;
        _vault = vault;
    }

    public string TargetType => "DigitalOcean";

    private async Task<DigitalOceanConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        var json = await _vault.Lease.ReadAsync("digitalocean-conn:" + siteName, ct);
        // Keys match case-insensitively; a stored JSON null also throws.
        return JsonSerializer.Deserialize<DigitalOceanConnection>(json, JsonOpts)
               ?? throw new InvalidOperationException("Conexión DigitalOcean inválida en el vault.");
    }

    private Task<string?> CurrentIdAsync(CancellationToken ct) => _vault.State.TryReadAsync(ct);

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        await ConnAsync(b.SiteName, ct); // valida conexión antes de respaldar
        // With no recorded ID the reference ends in a colon, e.g. "digitalocean:shop:", which
        // RollbackAsync treats as nothing to restore.
        var curId = await CurrentIdAsync(ct) ?? "";
        var reference = "digitalocean:" + b.SiteName + ":" + curId;
        var thumb = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        return new InstallBackup(reference, thumb);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var privateKeyPem = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem);
        var thumbprint = Convert.ToHexString(SHA256.HashData(cert.RawData));
        // A set prefix is used as is, with no dash added. Example: no prefix and site "shop" give
        // "shop-" plus the first 12 hex characters of the SHA-256 of the DER bytes.
        var name = (string.IsNullOrEmpty(conn.CertificateNamePrefix) ? b.SiteName + "-" : conn.CertificateNamePrefix) + thumbprint[..12];

        var newId = await _client.CreateCertificateAsync(conn, name, material.CertificatePem, privateKeyPem, material.ChainPem, ct);
        // El App Platform referencia el cert por ID: un POST fallido deja el estado intacto
        // y el App sigue sirviendo el cert actual. El state solo se actualiza tras el éxito.
        await _vault.State.WriteAsync(newId, ct);
    }

    // DO aplica el cert al App Platform sin paso extra de reload.
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // Case is ignored because hex thumbprints may differ only in letter case; a null probe
        // result always fails.
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : "served=" + served + " expected=" + expected.Sha256Thumbprint);
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // El cert anterior nunca se borra (el App lo sigue referenciando), así que el rollback
        // es una escritura directa de los metadatos a la referencia previa — sin conexión.
        var parts = backup.BackupReference.Split(':');
        // The ID is the third colon-separated field of the reference built in BackupAsync.
        if (parts.Length < 3 || string.IsNullOrEmpty(parts[2])) return; // no había cert previo
        await _vault.State.WriteAsync(parts[2], ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        DigitalOceanConnection conn;
        // A missing or unreadable connection is reported as not configured; cancellation still
        // propagates.
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "No hay conexión configurada para este destino."); }
        // The API error message goes back to the caller as is.
        try { await _client.TestConnectionAsync(conn, ct); return new ConnectionTestResult(true, "Conexión OK."); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, ex.Message); }
    }
}
