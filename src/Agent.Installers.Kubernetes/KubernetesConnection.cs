namespace Agent.Installers.Kubernetes;

/// <summary>Conexión al API server: cliente HTTP directo con System.Net.Http. PROHIBIDO Microsoft.Kubernetes.Client (breaking changes).</summary>
public sealed record KubernetesConnection(string ApiServerUrl, string Namespace, string SecretName, string Token, string? CaCertPem = null);
