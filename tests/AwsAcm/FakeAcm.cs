/*
 * Keeps imported certificate PEM per ARN so imports, thumbprint lookups and the served-endpoint
 * probe agree without AWS. Import without an ARN makes a new sequential ARN; with one, it
 * overwrites that entry. Reassociation only records the last listener and ARN. The served
 * thumbprint comes from that recorded ARN unless an override is set.
 */
using Agent.Installers.AwsAcm;

namespace Agent.Installers.AwsAcm.Tests;

/// <summary>Fake AWS (ACM + ELB). Reglas AWS: import sin ARN crea uno nuevo; import CON ARN lo
/// re-importa en sitio (mismo ARN); thumbprint = SHA-256 hex del cert leído del PEM.</summary>
public sealed class FakeAcm : IAcmClient
{
    private readonly Dictionary<string, string> certPemByArn = new();
    private int seq;
    public string? ReassociatedListener { get; private set; }
    public string? ReassociatedArn { get; private set; }
    /// <summary>Thumbprint que devuelve GetServedThumbprintAsync; null = el del certificado
    /// del ARN re-asociado al listener.</summary>
    public string? ServedThumbprintOverride { get; set; }

    public Task<string> ImportCertificateAsync(AwsAcmConnection conn, string? existingArn,
        string certPem, string chainPem, string privateKeyPem, CancellationToken ct)
    {
        // `seq` increments before use, so the first new ARN in "eu-west-1" is
        // "arn:aws:acm:eu-west-1:123:certificate/fake-1".
        var arn = existingArn ?? $"arn:aws:acm:{conn.Region}:123:certificate/fake-{++seq}";
        certPemByArn[arn] = certPem;
        return Task.FromResult(arn);
    }

    public Task<string?> GetCertificateThumbprintAsync(AwsAcmConnection conn, string arn, CancellationToken ct)
    {
        // An unknown ARN gives null, matching the not-found case of the SDK client.
        if (!certPemByArn.TryGetValue(arn, out var pem)) return Task.FromResult<string?>(null);
        return Task.FromResult<string?>(
            System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(LeafDer(pem))));
    }

    private static byte[] LeafDer(string pem)
    {
        // Removing empty entries drops the text before the first marker; trimming strips the
        // surrounding newlines.
        var parts = pem.Split("-----BEGIN CERTIFICATE-----",
            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // The last certificate block is hashed; whitespace inside the base64 is ignored by the
        // decoder.
        var b64 = parts[^1].Split("-----END CERTIFICATE-----")[0];
        return System.Convert.FromBase64String(b64);
    }

    /// <summary>
    /// Each call replaces the previous values, so only the most recent association is visible.
    /// </summary>
    public Task ReassociateListenerAsync(AwsAcmConnection conn, string listenerArn, string certificateArn, CancellationToken ct)
    { ReassociatedListener = listenerArn; ReassociatedArn = certificateArn; return Task.CompletedTask; }

    public Task TestConnectionAsync(AwsAcmConnection conn, CancellationToken ct) => Task.CompletedTask;

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
      // A non-null override wins; otherwise null when nothing was reassociated or the recorded ARN
      // was never imported.
      return Task.FromResult(ServedThumbprintOverride
          ?? (ReassociatedArn is not null && certPemByArn.TryGetValue(ReassociatedArn, out var pem)
              ? System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(LeafDer(pem)))
              : null)); }
}
