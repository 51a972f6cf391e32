/*
 * Wraps the BIG-IP iControl REST management API for reading, uploading and assigning the
 * certificate and key of a client-SSL profile, plus a probe of the certificate actually served.
 * Each public call builds its own management HttpClient, logs in with the connection's credentials
 * and sends the token in the X-F5-Auth-Token header, so no session or token is shared between
 * calls. Uploading a cert/key pair and assigning it to a profile are separate calls, and the
 * caller must upload first.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Security;

namespace Agent.Installers.F5;

public sealed record F5Connection(
    string Host, string Username, string Password, string Partition,
    string? ManagementCertThumbprint = null);
public sealed record F5CertKeyRef(string CertName, string KeyName);
public sealed record F5ProfileCert(F5CertKeyRef Ref, string? Thumbprint);

public interface IF5IControlClient
{
    Task<F5ProfileCert?> GetProfileCertKeyAsync(F5Connection conn, string profile, CancellationToken ct);
    Task<F5CertKeyRef> UploadCertAndKeyAsync(F5Connection conn, string name, string certPem, string keyPem, CancellationToken ct);
    Task SetProfileCertKeyAsync(F5Connection conn, string profile, F5CertKeyRef certKey, CancellationToken ct);
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);

    /// <summary>
    /// Comprueba sólo la conexión de gestión iControl REST (login), sin
    /// tocar perfiles ni subir cert/key. Alimenta la prueba de conexión.
    /// </summary>
    Task TestConnectionAsync(F5Connection conn, CancellationToken ct);
}

// Transporte REAL iControl REST. La cabecera de gestión hace pinning
// del cert de management del BIG-IP (no usa el store de CA global).
public sealed class F5IControlClient : IF5IControlClient
{
    /// <summary>
    /// A new client per call; callers dispose it with using, so nothing outlives the operation.
    /// </summary>
    private static HttpClient ManagementClient(F5Connection conn) =>
        new(ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, $"f5:{conn.Host}"))
        {
            BaseAddress = new Uri($"https://{conn.Host}")
        };

    /// <summary>
    /// Any non-success status throws; the token is read from the nested token.token field, and
    /// GetProperty throws if either level is missing.
    /// </summary>
    private static async Task<string> LoginAsync(HttpClient http, F5Connection conn, CancellationToken ct)
    {
        var login = await http.PostAsJsonAsync("/mgmt/shared/authn/login",
            new { username = conn.Username, password = conn.Password, loginProviderName = "tmos" }, ct);
        login.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await login.Content.ReadAsStringAsync(ct));
        return doc.RootElement.GetProperty("token").GetProperty("token").GetString()!;
    }

    /// <summary>
    /// Builds the TMOS full-path form of the profile name, escaped as one path segment; for
    /// partition Common and profile web it gives /mgmt/tm/ltm/profile/client-ssl/~Common~web.
    /// </summary>
    private static string ProfilePath(F5Connection conn, string profile) =>
        $"/mgmt/tm/ltm/profile/client-ssl/{Uri.EscapeDataString($"~{conn.Partition}~{profile}")}";

    /// <summary>
    /// Returns null only on 404, so a missing profile is told apart from a failed request, which
    /// throws.
    /// </summary>
    public async Task<F5ProfileCert?> GetProfileCertKeyAsync(F5Connection conn, string profile, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var token = await LoginAsync(http, conn, ct);
        using var req = new HttpRequestMessage(HttpMethod.Get, ProfilePath(conn, profile));
        req.Headers.Add("X-F5-Auth-Token", token);
        var resp = await http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // Missing or null cert or key fields become empty strings instead of failing.
        var cert = doc.RootElement.TryGetProperty("cert", out var ce) ? ce.GetString() ?? "" : "";
        var key = doc.RootElement.TryGetProperty("key", out var ke) ? ke.GetString() ?? "" : "";
        // Thumbprint is always null here, because the profile only names the cert object and does
        // not carry its hash.
        return new F5ProfileCert(new F5CertKeyRef(cert, key), Thumbprint: null);
    }

    /// <summary>
    /// Installs the certificate before the key and returns partition-qualified names; for name
    /// web-AB12 in partition Common it returns /Common/web-AB12.crt and /Common/web-AB12.key, the
    /// form SetProfileCertKeyAsync passes to the profile.
    /// </summary>
    public async Task<F5CertKeyRef> UploadCertAndKeyAsync(F5Connection conn, string name, string certPem, string keyPem, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var token = await LoginAsync(http, conn, ct);
        var certName = $"{name}.crt";
        var keyName = $"{name}.key";
        await InstallFileAsync(http, token, conn, certName, certPem, "ssl-cert", ct);
        await InstallFileAsync(http, token, conn, keyName, keyPem, "ssl-key", ct);
        return new F5CertKeyRef($"/{conn.Partition}/{certName}", $"/{conn.Partition}/{keyName}");
    }

    /// <summary>
    /// Two steps that must run in order: the create step reads the file from the sourcePath, so it
    /// only works if the upload succeeded.
    /// </summary>
    private static async Task InstallFileAsync(HttpClient http, string token, F5Connection conn,
        string fileName, string pem, string kind, CancellationToken ct)
    {
        // 1) subida del binario al staging de TMOS (file-transfer)
        var bytes = Encoding.UTF8.GetBytes(pem);
        using var upload = new HttpRequestMessage(HttpMethod.Post, $"/mgmt/shared/file-transfer/uploads/{fileName}")
        {
            Content = new ByteArrayContent(bytes)
        };
        upload.Headers.Add("X-F5-Auth-Token", token);
        upload.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The whole PEM goes in one chunk, so the range covers every byte; a 1200-byte PEM sends
        // bytes 0-1199/1200.
        upload.Content.Headers.ContentRange = new ContentRangeHeaderValue(0, bytes.Length - 1, bytes.Length);
        (await http.SendAsync(upload, ct)).EnsureSuccessStatusCode();

        // 2) instalarlo en la partición vía sys/file
        using var create = new HttpRequestMessage(HttpMethod.Post, $"/mgmt/tm/sys/file/{kind}");
        create.Headers.Add("X-F5-Auth-Token", token);
        // kind selects the sys/file collection (ssl-cert or ssl-key), so the same helper installs
        // both halves of the pair.
        create.Content = JsonContent.Create(new
        {
            name = fileName,
            partition = conn.Partition,
            sourcePath = $"file:/var/config/rest/downloads/{fileName}"
        });
        (await http.SendAsync(create, ct)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// PATCH changes only the cert and key fields of the profile and leaves its other settings as
    /// they are.
    /// </summary>
    public async Task SetProfileCertKeyAsync(F5Connection conn, string profile, F5CertKeyRef certKey, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var token = await LoginAsync(http, conn, ct);
        using var req = new HttpRequestMessage(HttpMethod.Patch, ProfilePath(conn, profile))
        {
            Content = JsonContent.Create(new { cert = certKey.CertName, key = certKey.KeyName })
        };
        req.Headers.Add("X-F5-Auth-Token", token);
        (await http.SendAsync(req, ct)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The token is discarded; only the success or the exception of the login matters.
    /// </summary>
    public async Task TestConnectionAsync(F5Connection conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        await LoginAsync(http, conn, ct);
    }

    /// <summary>
    /// Delegates to the shared probe of the public listener, which does not use the management
    /// connection or its credentials.
    /// </summary>
    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
