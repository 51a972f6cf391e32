/*
 * Installs a site certificate on Cisco IOS/IOS-XE through the NETCONF client and checks it by the
 * SHA-256 thumbprint the device serves. The certificate and its vault-held key are exported as a
 * base64 PFX under a per-install random passphrase and imported into a trustpoint named after the
 * site. The connection test turns each failure into a result instead of throwing.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cisco;

/// <summary>
/// Instalador Cisco IOS/IOS-XE: importa el certificado como PKCS#12 en un trustpoint vía NETCONF sobre SSH
/// (CiscoIosNetconfClient) y verifica comparando la huella SHA-256 que sirve el equipo.
/// </summary>
public sealed class CiscoIosTargetInstaller : ITargetInstaller, IConnectionTester
{
    private readonly ICiscoIosNetconfClient _client;
    private readonly IPluginVault _vault;

    public CiscoIosTargetInstaller(ICiscoIosNetconfClient client, IPluginVault vault)
    {
        _client = client;
        _vault = vault;
    }

    public string TargetType => "Cisco-IOS";

    private async Task<CiscoIosConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        // IOS connections use their own vault key prefix, "cisco-ios-conn:", kept apart from the
        // ASA ones.
        var json = await _vault.Lease.ReadAsync($"cisco-ios-conn:{siteName}", ct);
        return JsonSerializer.Deserialize<CiscoIosConnection>(json, JsonOpts)
               ?? throw new InvalidOperationException("Conexión Cisco IOS inválida en el vault.");
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding binding, CancellationToken ct)
    {
        // The backup only keeps the thumbprint served before the install, which may be null, and
        // RollbackAsync does not use it.
        var previous = await _client.GetServedThumbprintAsync(binding.Hostname, binding.Port, ct);
        return new InstallBackup($"cisco-ios:{binding.SiteName}", previous);
    }

    public async Task InstallAsync(TargetBinding binding, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(binding.SiteName, ct);
        var key = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        // A fresh passphrase is made for each install: 16 random bytes become 32 hex characters,
        // which the client puts in the import command.
        var passphrase = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, key);
        var pfxB64 = Convert.ToBase64String(cert.Export(X509ContentType.Pfx, passphrase));
        // binding.SiteName also serves as the trustpoint name, and the client escapes the whole
        // script for XML before sending it.
        await _client.ImportPkcs12Async(conn, binding.SiteName, pfxB64, passphrase, ct);
    }

    /// <summary>
    /// There is no reload step, because the edit-config call targets the running configuration.
    /// </summary>
    public Task ReloadAsync(TargetBinding binding, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding binding, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _client.GetServedThumbprintAsync(binding.Hostname, binding.Port, ct);
        // A null value means failure, and case is ignored, so lowercase and uppercase hex
        // thumbprints of the same certificate match.
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public Task RollbackAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct)
        => Task.CompletedTask;

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        CiscoIosConnection conn;
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "No hay conexión configurada para este destino.", null);
        }
        // A connection that works yields "Conexión OK."; otherwise the exception message is
        // returned, and cancellation is rethrown.
        try { await _client.TestConnectionAsync(conn, ct); return new ConnectionTestResult(true, "Conexión OK.", null); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, ex.Message, null);
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}
