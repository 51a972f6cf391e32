namespace Agent.Installers.AwsAcm;

/// <summary>Conexión AWS del destino (rides in IPluginVault under "aws-acm-conn:{site}").</summary>
public sealed record AwsAcmConnection(string Region, string AccessKeyId, string SecretAccessKey,
    string? SessionToken = null, string? ExistingCertificateArn = null, string? ListenerArn = null);

/// <summary>Seam over the two AWS services we use (ACM + ELBv2) so tests run offline.
/// The real impl (AcmClient) is thin glue over the AWS SDK.</summary>
public interface IAcmClient
{
    /// <summary>Importa (o re-importa, reusando <paramref name="existingArn"/>) el cert+chain+clave.
    /// Devuelve el ARN.</summary>
    Task<string> ImportCertificateAsync(AwsAcmConnection conn, string? existingArn,
        string certPem, string chainPem, string privateKeyPem, CancellationToken ct);

    /// <summary>Thumbprint SHA-256 (hex MAYÚSCULAS) del cert actualmente en <paramref name="arn"/>;
    /// null si el ARN no existe.</summary>
    Task<string?> GetCertificateThumbprintAsync(AwsAcmConnection conn, string arn, CancellationToken ct);

    /// <summary>Re-asocia el ARN al listener (AddListenerCertificates).</summary>
    Task ReassociateListenerAsync(AwsAcmConnection conn, string listenerArn, string certificateArn, CancellationToken ct);

    /// <summary>Test de conexión: una llamada barata simple.</summary>
    Task TestConnectionAsync(AwsAcmConnection conn, CancellationToken ct);

    /// <summary>Thumbprint SHA-256 del certificado que sirve el endpoint
    /// <paramref name="host"/>:<paramref name="port"/> por su TLS handshake (solo lectura, sin
    /// cambios).</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
