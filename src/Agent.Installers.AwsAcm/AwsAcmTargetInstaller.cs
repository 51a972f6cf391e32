namespace Agent.Installers.AwsAcm;

using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using System.Text.Json;

/// <summary>ITargetInstaller de AWS (ACM-based): el "install" es ImportCertificate + re-asociar
/// el ARN al listener. Reload es no-op (el listener rota en vivo); verify compara el thumbprint
/// del ARN actual con el esperado. Binding.SiteName = nombre de la conexión en el vault.</summary>
public sealed class AwsAcmTargetInstaller : ITargetInstaller, IConnectionTester, ITlsEndpointAuthority
{
    /// <summary>
    /// Case-insensitive so vault JSON may use camelCase keys for the record's parameters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private IAcmClient client;
    private IPluginVault vault;

    public AwsAcmTargetInstaller(IAcmClient client, IPluginVault vault)
    {
        this.client = client;
        this.vault = vault;
    }

    public string TargetType { get; } = "AWS-ACM";

    /// <summary>
    /// A JSON "null" literal throws here instead of returning null; malformed JSON throws from the
    /// deserializer.
    /// </summary>
    private async Task<AwsAcmConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        var json = await vault.Lease.ReadAsync("aws-acm-conn:" + siteName, ct);
        return JsonSerializer.Deserialize<AwsAcmConnection>(json, JsonOpts)
            ?? throw new InvalidOperationException("Conexión AWS ACM inválida en el vault.");
    }

    // ACM-based: the ARN lives in the vault state (written by Install). The connection's
    // ExistingCertificateArn is the bootstrap fallback before any install. Returns null only when
    // both are unset.
    private async Task<string?> CurrentArnAsync(AwsAcmConnection conn, CancellationToken ct) =>
        await vault.State.TryReadAsync(ct) ?? conn.ExistingCertificateArn;

    /// <summary>
    /// With no known ARN, the reference ends in an empty segment, e.g. "aws-acm:s:". priorThumb is
    /// null both when no ARN exists and when ACM no longer has it.
    /// </summary>
    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var arn = await CurrentArnAsync(conn, ct);
        var reference = $"aws-acm:{b.SiteName}:{arn}";
        var priorThumb = arn is null ? null : await client.GetCertificateThumbprintAsync(conn, arn, ct);
        return new InstallBackup(reference, priorThumb);
    }

    /// <summary>Re-import reusing the existing ARN (ACM semantics), then associate the cert
    /// with the listener when one is configured.</summary>
    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // The key is read from the vault by reference and is never carried in the material.
        var keyPem = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        var existingArn = await CurrentArnAsync(conn, ct);                       // re-import reuses the ARN
        var arn = await client.ImportCertificateAsync(conn, existingArn, material.CertificatePem,
            material.ChainPem, keyPem, ct);
        // The ARN is stored before the listener call, so if association fails, the next run still
        // re-imports into the same ARN instead of creating another record.
        await vault.State.WriteAsync(arn, ct);                                   // current ARN = install state
        // Without a listener, install is the import alone.
        if (!string.IsNullOrEmpty(conn.ListenerArn))
            await client.ReassociateListenerAsync(conn, conn.ListenerArn, arn, ct);
    }

    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;   // ACM-backed listener rotates live

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var arn = await CurrentArnAsync(conn, ct);
        // Checks the certificate stored under the ARN in ACM, not what an endpoint actually
        // serves.
        var served = arn is null ? null : await client.GetCertificateThumbprintAsync(conn, arn, ct);
        // A null thumbprint, from a missing ARN or a deleted record, always fails. The comparison
        // ignores case because the expected value may be lowercase hex.
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served,
            ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    /// <summary>
    /// Only a configured listener ties this target to a served endpoint.
    /// </summary>
    public async Task<bool> IsAuthoritativeEndpointAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        return !string.IsNullOrEmpty(conn.ListenerArn);
    }

    public Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Two stages: vault or parse errors give a fixed message, while AWS errors return their own
    /// text. Cancellation propagates from both.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        AwsAcmConnection conn;
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "No hay conexión configurada para este destino."); }
        try { await client.TestConnectionAsync(conn, ct); return new ConnectionTestResult(true, "Conexión OK."); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new ConnectionTestResult(false, ex.Message); }
    }
}
