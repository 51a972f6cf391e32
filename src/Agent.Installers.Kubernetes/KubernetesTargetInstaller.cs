/*
 * Connects the install lifecycle to one Kubernetes TLS Secret, with every step first loading that
 * site's connection record from the vault and then calling IKubernetesClient. Backup stores the
 * SHA-256 of the current certificate and has the client write its sidecar. Install writes the
 * certificate plus chain and the leased key. Verify rehashes what the Secret holds and compares it
 * with the expected thumbprint. Rollback restores from the client's sidecar rather than from the
 * InstallBackup value, and reload does nothing.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Kubernetes;

/// <summary>Adaptador Kubernetes: backup (GET) → install (PEM directo + lease) → verify (thumbprint del Secret) → reload (no-op).</summary>
public sealed class KubernetesTargetInstaller : ITargetInstaller, IConnectionTester
{
    /// <summary>
    /// Case-insensitive so that camelCase keys such as caCertPem bind to the record's properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private IKubernetesClient _client; private IPluginVault _vault;
    public KubernetesTargetInstaller(IKubernetesClient client, IPluginVault vault) { _client = client; _vault = vault; }
    public string TargetType => "Kubernetes";

    /// <summary>
    /// A vault value of JSON null ends up here as the InvalidOperationException, while malformed
    /// JSON throws from the deserializer.
    /// </summary>
    private async Task<KubernetesConnection> ConnAsync(string siteName, CancellationToken ct)
        => JsonSerializer.Deserialize<KubernetesConnection>(await _vault.Lease.ReadAsync($"kubernetes-conn:{siteName}", ct), JsonOpts) ?? throw new InvalidOperationException("Conexión Kubernetes inválida en el vault.");
    private static string? Sha256Of(string? certChainPem)
    {
        if (string.IsNullOrEmpty(certChainPem))
        {
            return null;
        }

        // CreateFromPem takes the first certificate in the text, so for "leaf\nchain" only the
        // leaf's DER bytes are hashed, giving uppercase hex.
        using var certificate = X509Certificate2.CreateFromPem(certChainPem);
        return Convert.ToHexString(SHA256.HashData(certificate.RawData));
    }
    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // Null when the Secret is missing or its tls.crt is empty, and it is read before the
        // sidecar is written.
        var priorThumb = Sha256Of(await _client.GetSecretCertificatePemAsync(conn, ct));
        await _client.BackupSecretAsync(conn, ct);
        return new InstallBackup($"kubernetes:{conn.Namespace}/{conn.SecretName}", priorThumb);
    }
    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var key = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        // La key PEM llega directa a StringContent → el body HTTP; NUNCA toca disco.
        var chain = string.IsNullOrEmpty(material.ChainPem) ? material.CertificatePem : material.CertificatePem + "\n" + material.ChainPem;
        // The leaf goes first, so that the Sha256Of call in VerifyAsync hashes the leaf and not an
        // intermediate.
        await _client.UpsertTlsSecretAsync(conn, chain, key, ct);
    }
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask; // Ingress recarga solo (watch).
    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var served = Sha256Of(await _client.GetSecretCertificatePemAsync(conn, ct));
        // The comparison ignores case because ToHexString is uppercase. A missing Secret (served
        // null) always fails.
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }
    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        await _client.RestoreSecretAsync(conn, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        KubernetesConnection conn;
        try
        {
            conn = await ConnAsync(target.SiteName, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any vault or parse failure gets this fixed message, while the second catch passes on
            // the client's own message.
            return new ConnectionTestResult(false, "No hay conexión configurada para este destino.", null);
        }

        try
        {
            await _client.TestConnectionAsync(conn, ct);
            return new ConnectionTestResult(true, "Conexión OK.", null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, ex.Message, null);
        }
    }
}
