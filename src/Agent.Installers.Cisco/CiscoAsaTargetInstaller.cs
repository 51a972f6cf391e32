/*
 * Installs a site certificate on a Cisco ASA and checks it by the thumbprint the device serves.
 * InstallAsync reads the connection and the private key from the vault, exports them as a PFX
 * under a random passphrase, and hands both to the SSH client with the site name as the
 * trustpoint. BackupAsync only records the thumbprint served beforehand; ReloadAsync and
 * RollbackAsync do nothing.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cisco;

/// <summary>
/// Instalador para Cisco ASA. Instala el certificado del sitio como un trustpoint dedicado y verifica
/// comparando la huella que sirve el equipo.
/// </summary>
public sealed class CiscoAsaTargetInstaller : ITargetInstaller, IConnectionTester
{
    private readonly ICiscoSshClient _client;
    private readonly IPluginVault _vault;

    public CiscoAsaTargetInstaller(ICiscoSshClient client, IPluginVault vault)
    {
        _client = client;
        _vault = vault;
    }

    public string TargetType => "Cisco-ASA";

    private async Task<CiscoConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        // Connections are stored per site under "cisco-conn:{siteName}". A JSON literal null makes
        // Deserialize return null, which triggers the exception below.
        var json = await _vault.Lease.ReadAsync($"cisco-conn:{siteName}", ct);
        return JsonSerializer.Deserialize<CiscoConnection>(json, JsonOpts)
               ?? throw new InvalidOperationException("Conexión Cisco inválida en el vault.");
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding binding, CancellationToken ct)
    {
        // El trustpoint propio es nuevo (se crea en el install); no hay nada previo que respaldar más allá de la huella que sirve el equipo hoy.
        var previous = await _client.GetServedThumbprintAsync(binding.Hostname, binding.Port, ct);
        return new InstallBackup($"cisco:{binding.SiteName}", previous);
    }

    public async Task InstallAsync(TargetBinding binding, CertificateMaterial material, CancellationToken ct)
    {
        // The connection is read before the key, so a missing connection stops the install before
        // anything is sent.
        var conn = await ConnAsync(binding.SiteName, ct);
        var key = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        // The passphrase is 16 random bytes written as 32 hex characters, new on each install, and
        // it travels with the PFX so the device can open it.
        var passphrase = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)); // asumimos que IOS/ASA no genera el par localmente (lo hizo el hub), se importa como material externo.
        using var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(material.CertificatePem, key);
        var pfxB64 = Convert.ToBase64String(cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, passphrase));
        // The site name becomes the trustpoint name, and the client rejects a name with whitespace
        // or control characters with an ArgumentException.
        await _client.ImportPkcs12Async(conn, binding.SiteName, pfxB64, passphrase, ct);
    }

    public Task ReloadAsync(TargetBinding binding, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding binding, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _client.GetServedThumbprintAsync(binding.Hostname, binding.Port, ct);
        // A null served thumbprint always fails; the comparison ignores case, so "ab12…" matches
        // "AB12…".
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        // On a mismatch the detail shows both values, for example "served= expected=AB12…" when
        // nothing was served.
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public Task RollbackAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct)
        => Task.CompletedTask;

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        CiscoConnection conn;
        // Any failure to read or parse the stored connection, other than cancellation, is reported
        // as no connection being configured.
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "No hay conexión configurada para este destino.", null);
        }
        // The device test's own exception message becomes the failure detail, while cancellation
        // still reaches the caller.
        try { await _client.TestConnectionAsync(conn, ct); return new ConnectionTestResult(true, "Conexión OK.", null); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, ex.Message, null);
        }
    }

    /// <summary>
    /// Case-insensitive binding accepts any casing of the connection property names in the stored
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}
