/*
 * Installs a certificate on a PAN-OS firewall and also tests the connection to it. Each operation
 * first loads the device connection from the vault by site name, then works through IPanOsClient.
 * BackupAsync records the profile's current certificate name and the served thumbprint.
 * InstallAsync imports the certificate and key under a derived name, points the profile at it and
 * commits. VerifyAsync compares the served thumbprint with the expected one, and RollbackAsync
 * points the profile back at the saved name.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.PaloAlto;

/// Instala un certificado en un Palo Alto NGFW (PAN-OS API): import cert + key,
/// reasigna el perfil SSL/TLS, commit, y verifica por TLS.
public sealed class PaloAltoTargetInstaller : ITargetInstaller, IConnectionTester
{
    /// <summary>
    /// Matching ignores case, so vault JSON keys such as host or apiKey bind to the record's
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly IPanOsClient _client;
    private readonly IPluginVault _vault;

    public PaloAltoTargetInstaller(IPanOsClient client, IPluginVault vault) { _client = client; _vault = vault; }

    public string TargetType => "PaloAlto";

    // --- IConnectionTester ---
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        PaloAltoConnection conn;
        // Any failure to read or parse the vault entry becomes this one message, and the original
        // exception is dropped. Cancellation is the exception and still propagates.
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "No hay conexión configurada para este destino.");
        }

        // Cancellation is rethrown here as well. Any other client error is returned as a failed
        // result carrying its message.
        try { await _client.TestConnectionAsync(conn, ct); return new ConnectionTestResult(true, "Conexión OK."); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new ConnectionTestResult(false, ex.Message); }
    }

    private async Task<PaloAltoConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        // The vault key is the site name with a paloalto-conn: prefix, so site web01 reads
        // paloalto-conn:web01. A JSON null deserializes to null, which is turned into an
        // exception.
        var json = await _vault.Lease.ReadAsync("paloalto-conn:" + siteName, ct);
        return JsonSerializer.Deserialize<PaloAltoConnection>(json, JsonOpts) ?? throw new InvalidOperationException("Conexión PaloAlto inválida en el vault.");
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // Without a configured profile there is no certificate name to save. The reference then
        // becomes paloalto::, which RollbackAsync skips.
        var profileCertName = string.IsNullOrEmpty(conn.SslTlsProfile)
            ? null
            : await _client.GetProfileCertificateNameAsync(conn, conn.SslTlsProfile!, ct);
        // The format is paloalto:profile:certName, for example paloalto:web-ssl:old-cert;
        // RollbackAsync splits it on colons to read the two names back.
        var reference = $"paloalto:{conn.SslTlsProfile}:{profileCertName}";
        // The thumbprint is read from the binding's host and port, which is the served endpoint,
        // not the management host.
        var thumbprint = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        return new InstallBackup(reference, thumbprint);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var privatePem = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem);
        // The name depends only on the site and the certificate bytes. Site web01 with a SHA-256
        // hex starting 3FA2C1D09E7B gives web01-3FA2C1D09E7B, so reinstalling the same certificate
        // produces the same name.
        var thumb = Convert.ToHexString(SHA256.HashData(cert.RawData));
        var certName = $"{b.SiteName}-{thumb[..12]}";

        await _client.ImportCertificateAsync(conn, certName, material.CertificatePem, privatePem, ct);
        // Without a profile, the certificate is imported and committed but not bound to any
        // profile.
        if (!string.IsNullOrEmpty(conn.SslTlsProfile))
            await _client.SetProfileCertificateAsync(conn, conn.SslTlsProfile!, certName, ct);
        await _client.CommitAsync(conn, ct);
    }

    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask; // el commit ya activa

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // A null served value always fails; otherwise the hex comparison ignores case. On failure,
        // the message lists both values.
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var parts = backup.BackupReference.Split(':');
        // Returns without changes when the backup holds no profile or no previous certificate
        // name, such as paloalto:: from a backup taken without a profile.
        if (parts.Length < 3 || string.IsNullOrEmpty(parts[1]) || string.IsNullOrEmpty(parts[2])) return;
        var conn = await ConnAsync(b.SiteName, ct);
        // Only re-points the profile at the old certificate name; the newly imported certificate
        // stays on the device.
        await _client.SetProfileCertificateAsync(conn, parts[1], parts[2], ct);
        await _client.CommitAsync(conn, ct);
    }
}
