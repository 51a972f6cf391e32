using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Agent.Installers.Kubernetes;

/// <summary>Implementación del cliente K8s vía REST directo con System.Net.Http.</summary>
/// <remarks>El API server siempre se autentica.
/// Cuando la conexión trae <c>CaCertPem</c>, TODAS las peticiones TLS al API server validan contra ese CA (sin
/// advertencia) y el nombre del host. Si <c>CaCertPem</c> es null/vacío, el certificado del API server se valida contra
/// las raíces del sistema (como la postura TLS del agente) y se emite una advertencia explícita a stderr UNA sola vez
/// por cluster por proceso. Recomendado para producción: configurar la CA del cluster en la conexión.</remarks>
public sealed class KubernetesClient : IKubernetesClient
{
    /// <summary>Sink de advertencias. El daemon puede asignarlo a su logger; por defecto escribe a stderr.</summary>
    public static Action<string> WarnSink { get; set; } = static message => Console.Error.WriteLine(message);

    // Deduplica la advertencia AR-2 por cluster (una por proceso), no por cada request.
    private static readonly ConcurrentDictionary<string, byte> Warned = new();

    private readonly string _backupDir; // sidecars del Secret fuera del cluster.
    public KubernetesClient(string? backupDirectory = null)
    {
        // Directorio de sidecars SIEMPRE fuera del cluster bajo el wiring por defecto.
        _backupDir = backupDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "clm-agent", "k8s-secret-backups");
    }
    private static string CollectionUrl(KubernetesConnection conn) => conn.ApiServerUrl.TrimEnd('/') + "/api/v1/namespaces/" + Uri.EscapeDataString(conn.Namespace) + "/secrets";
    private static string ItemUrl(KubernetesConnection conn) => CollectionUrl(conn) + "/" + Uri.EscapeDataString(conn.SecretName);
    private HttpClient CreateHttpClient(KubernetesConnection conn)
    {
        var handler = new HttpClientHandler
        {
            // La validación TLS del API server depende de si CaCertPem está configurada (ver BuildTlsValidation).
            ServerCertificateCustomValidationCallback = BuildTlsValidation(conn),
        };
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(100) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", conn.Token);
        return http;
    }

    /// <summary>
    /// Si <c>CaCertPem</c> está presente, valida el cert del API server contra esa CA (cadena armada con
    /// <see cref="X509Chain"/>), exige que el nombre del host coincida y NO emite advertencia. Si está ausente, valida
    /// contra las raíces del sistema y emite una advertencia a <see cref="WarnSink"/> UNA vez por cluster por proceso.
    /// La advertencia se activa cuando la validación realmente corre (una por cada petición TLS); el
    /// <see cref="ConcurrentDictionary"/> <c>Warned</c> la deduplica para que aparezca una sola vez por cluster por proceso.
    /// </summary>
    private static Func<HttpRequestMessage, X509Certificate2?, X509Chain?, SslPolicyErrors, bool> BuildTlsValidation(KubernetesConnection conn)
    {
        if (string.IsNullOrWhiteSpace(conn.CaCertPem))
        {
            return (_, cert, _, errors) =>
            {
                if (Warned.TryAdd(conn.ApiServerUrl, 0))
                {
                    WarnSink($"Cluster Kubernetes '{conn.ApiServerUrl}' sin CA anclada: el certificado TLS del API server se valida contra las raíces del sistema (AR-2). Configurá 'caCertPem' para anclarlo.");
                }

                return errors == SslPolicyErrors.None;
            };
        }

        var ca = X509Certificate2.CreateFromPem(conn.CaCertPem);
        return (_, serverCert, _, errors) =>
        {
            // La CA propia sólo reemplaza a las raíces del sistema: el nombre del host se sigue exigiendo.
            if (serverCert is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
            {
                return false;
            }

            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            using var serverCertForChain = new X509Certificate2(serverCert.RawData);
            return chain.Build(serverCertForChain);
        };
    }
    /// <summary>El Secret embebe los dos materiales en data, no en stringData.</summary>
    private static async Task<JsonNode?> GetSecretNodeAsync(HttpClient http, KubernetesConnection conn, CancellationToken ct)
    {
        var resp = await http.GetAsync(ItemUrl(conn), ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        resp.EnsureSuccessStatusCode();
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
    private static string? DecodeData(JsonNode? secret, string key)
    {
        var encoded = secret?["data"]?[key]?.GetValue<string>();
        return string.IsNullOrEmpty(encoded) ? null : Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
    }
    private static string BuildSecretJson(KubernetesConnection conn, string certChainPem, string privateKeyPem)
    {
        var metadata = new JsonObject { ["name"] = conn.SecretName, ["namespace"] = conn.Namespace };
        var body = new JsonObject
        {
            ["apiVersion"] = "v1",
            ["kind"] = "Secret",
            ["metadata"] = metadata,
            ["type"] = "kubernetes.io/tls",
            ["data"] = new JsonObject
            {
                ["tls.crt"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(certChainPem)),
                ["tls.key"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(privateKeyPem)), // del lease; NUNCA se loguea.
            },
        };
        return body.ToJsonString();
    }
    public async Task<string?> GetSecretCertificatePemAsync(KubernetesConnection conn, CancellationToken ct)
    {
        using var http = CreateHttpClient(conn);
        return DecodeData(await GetSecretNodeAsync(http, conn, ct), "tls.crt");
    }

    /// <summary>Crea el Secret vía POST; si existe, le cambia tls.crt y tls.key vía PUT con el resourceVersion actual.</summary>
    public async Task UpsertTlsSecretAsync(KubernetesConnection conn, string certChainPem, string privateKeyPem, CancellationToken ct)
    {
        using var http = CreateHttpClient(conn);
        var existing = await GetSecretNodeAsync(http, conn, ct);
        if (existing is null)
        {
            using var content = new StringContent(BuildSecretJson(conn, certChainPem, privateKeyPem), Encoding.UTF8, "application/json");
            (await http.PostAsync(CollectionUrl(conn), content, ct)).EnsureSuccessStatusCode();
            return;
        }

        // Se reemplazan sólo tls.crt y tls.key sobre el objeto leído: labels, annotations y otras claves de data se
        // conservan, y su resourceVersion da el 409 ante cualquier escritor concurrente.
        if (existing["data"] is not JsonObject data)
        {
            existing["data"] = data = new JsonObject();
        }

        data["tls.crt"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(certChainPem));
        data["tls.key"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(privateKeyPem));
        using var put = new StringContent(existing.ToJsonString(), Encoding.UTF8, "application/json");
        (await http.PutAsync(ItemUrl(conn), put, ct)).EnsureSuccessStatusCode();
    }

    /// <summary>Sidecar local del Secret: {existed, tls.crt, tls.key} en base64.</summary>
    public async Task BackupSecretAsync(KubernetesConnection conn, CancellationToken ct)
    {
        using var http = CreateHttpClient(conn);
        var existing = await GetSecretNodeAsync(http, conn, ct);
        var sidecar = existing is null
            ? new JsonObject { ["existed"] = false }
            : new JsonObject
            {
                ["existed"] = true,
                ["tls.crt"] = existing["data"]?["tls.crt"]?.GetValue<string>(),
                ["tls.key"] = existing["data"]?["tls.key"]?.GetValue<string>(),
            };
        WriteRestricted(SidecarPath(conn), sidecar.ToJsonString());
    }

    /// <summary>Rollback: si no existía, borra el Secret; si existía, lo vuelve a crear.</summary>
    public async Task RestoreSecretAsync(KubernetesConnection conn, CancellationToken ct)
    {
        var path = SidecarPath(conn);
        if (!File.Exists(path))
        {
            return;
        }

        var sidecar = JsonNode.Parse(await File.ReadAllTextAsync(path, ct));
        if (sidecar?["existed"]?.GetValue<bool>() != true)
        {
            await DeleteSecretAsync(conn, ct);
            return;
        }

        var crt = sidecar["tls.crt"]?.GetValue<string>();
        var key = sidecar["tls.key"]?.GetValue<string>();
        if (crt is null || key is null)
        {
            return;
        }

        var certChainPem = Encoding.UTF8.GetString(Convert.FromBase64String(crt));
        var privateKeyPem = Encoding.UTF8.GetString(Convert.FromBase64String(key));
        await UpsertTlsSecretAsync(conn, certChainPem, privateKeyPem, ct);
    }
    private async Task DeleteSecretAsync(KubernetesConnection conn, CancellationToken ct)
    {
        using var http = CreateHttpClient(conn);
        var resp = await http.DeleteAsync(ItemUrl(conn), ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return;
        }

        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Health-check barato: GET del namespace.</summary>
    public async Task TestConnectionAsync(KubernetesConnection conn, CancellationToken ct)
    {
        using var http = CreateHttpClient(conn);
        var url = conn.ApiServerUrl.TrimEnd('/') + "/api/v1/namespaces/" + Uri.EscapeDataString(conn.Namespace);
        (await http.GetAsync(url, ct)).EnsureSuccessStatusCode();
    }

    /// <summary>Sidecar de backup FUERA del cluster: ruta = <c>directorio de backups/hash(SecretId).json</c>.</summary>
    private string SidecarPath(KubernetesConnection conn)
    {
        var secretId = $"{conn.ApiServerUrl}|{conn.Namespace}|{conn.SecretName}";
        var fileName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secretId)));
        return Path.Combine(_backupDir, fileName + ".json");
    }
    private void WriteRestricted(string path, string content)
    {
        Directory.CreateDirectory(_backupDir);
        if (!OperatingSystem.IsWindows())
        {
            // Permisos restrictivos: solo el dueño, desde la creación del archivo. File.SetUnixFileMode no aplica en Windows.
            using var stream = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            using var writer = new StreamWriter(stream);
            writer.Write(content);
        }
        else
        {
            File.WriteAllText(path, content);
        }
    }
}
