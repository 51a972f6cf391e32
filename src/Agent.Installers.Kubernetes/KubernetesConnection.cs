namespace Agent.Installers.Kubernetes;

/// <summary>Conexión al API server: cliente HTTP directo con System.Net.Http. PROHIBIDO el paquete NuGet KubernetesClient (breaking changes).</summary>
public sealed record KubernetesConnection(string ApiServerUrl, string Namespace, string SecretName, string Token, string? CaCertPem = null);
