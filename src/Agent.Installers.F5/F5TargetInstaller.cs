/*
 * Installs certificates on BIG-IP client-SSL profiles, where the binding's SiteName is both the
 * vault key for the connection and the profile name. Backup records the profile's current cert and
 * key names in a colon-separated reference that rollback parses to restore them. Install uploads a
 * new cert/key pair under a name derived from the certificate hash and then points the profile at
 * it. Verification checks the listener's served thumbprint instead of the profile configuration.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.F5;

public sealed class F5TargetInstaller : ITargetInstaller, IConnectionTester
{
    private readonly IF5IControlClient _client;
    private readonly IPluginVault _vault;

    public F5TargetInstaller(IF5IControlClient client, IPluginVault vault)
    { _client = client; _vault = vault; }

    public string TargetType => "F5-BIGIP";
    /// <summary>
    /// Case-insensitive matching lets the stored JSON use any casing for the F5Connection property
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private async Task<F5Connection> ConnAsync(string siteName, CancellationToken ct)
    {
        var json = await _vault.Lease.ReadAsync($"f5-conn:{siteName}", ct);
        // A JSON null deserializes to null and is turned into an exception, so callers never get a
        // null connection.
        return JsonSerializer.Deserialize<F5Connection>(json, JsonOpts)
            ?? throw new InvalidOperationException("Conexión F5 inválida en el vault.");
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // b.SiteName = nombre del perfil client-SSL en BIG-IP
        var profile = await _client.GetProfileCertKeyAsync(conn, b.SiteName, ct)
            ?? throw new InvalidOperationException($"client-SSL profile '{b.SiteName}' no encontrado.");
        // For site web and names /Common/a.crt and /Common/a.key the reference is
        // f5:web:/Common/a.crt:/Common/a.key, which RollbackAsync splits into four parts and reads
        // from indices 2 and 3.
        return new InstallBackup($"f5:{b.SiteName}:{profile.Ref.CertName}:{profile.Ref.KeyName}", profile.Thumbprint);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var key = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem);
        var fingerprint = Convert.ToHexString(SHA256.HashData(cert.RawData));
        // Twelve uppercase hex characters of the SHA-256 of the certificate's DER bytes, so the
        // same certificate always produces the same file names, and different certificates almost
        // surely differ.
        var name = $"{b.SiteName}-{fingerprint[..12]}";
        var ck = await _client.UploadCertAndKeyAsync(conn, name, material.CertificatePem, key, ct);
        // The profile is switched only after both files are installed, so a failed upload leaves
        // it on its old pair.
        await _client.SetProfileCertKeyAsync(conn, b.SiteName, ck, ct);
    }

    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // Uppercase and lowercase hex thumbprints compare equal; a null served value always fails.
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var parts = backup.BackupReference.Split(':');
        // A reference with fewer than four colon-separated parts is ignored without error.
        if (parts.Length < 4) return;    // nada que deshacer si no hubo install previo
        var conn = await ConnAsync(b.SiteName, ct);
        await _client.SetProfileCertKeyAsync(conn, b.SiteName,
            new F5CertKeyRef(parts[2], parts[3]), ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(
        ConnectionTestTarget target, CancellationToken ct)
    {
        F5Connection conn;
        // The vault read is wrapped on its own so that a missing or unreadable connection is
        // reported apart from a login failure; cancellation still propagates in both blocks.
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "No hay conexión configurada para este destino.");
        }

        try
        {
            await _client.TestConnectionAsync(conn, ct);
            return new ConnectionTestResult(true, "Conexión OK.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception message from the login attempt is passed through as the failure text.
            return new ConnectionTestResult(false, ex.Message);
        }
    }
}
