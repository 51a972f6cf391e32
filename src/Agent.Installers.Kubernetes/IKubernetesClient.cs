namespace Agent.Installers.Kubernetes;

/// <summary>Cliente K8s (System.Net.Http directo, optimización); inyectable y mockeable.</summary>
public interface IKubernetesClient
{
    /// <summary>GET del Secret: devuelve el cert PEM (tls.crt) o null si no existe.</summary>
    Task<string?> GetSecretCertificatePemAsync(KubernetesConnection conn, CancellationToken ct);
    /// <summary>PUT/POST del Secret kubernetes.io/tls con crt+key como data base64.</summary>
    Task UpsertTlsSecretAsync(KubernetesConnection conn, string certChainPem, string privateKeyPem, CancellationToken ct);
    /// <summary>Sidecar local del Secret: {existed, tls.crt, tls.key} en base64.</summary>
    Task BackupSecretAsync(KubernetesConnection conn, CancellationToken ct);
    /// <summary>Si no existía (existed=false) borra el Secret; si existía, lo restaura del sidecar.</summary>
    Task RestoreSecretAsync(KubernetesConnection conn, CancellationToken ct);
    /// <summary>Health-check barato para IConnectionTester.</summary>
    Task TestConnectionAsync(KubernetesConnection conn, CancellationToken ct);
}
