/*
 * Reads, uploads and re-links SSL certificate files on a NetScaler through its NITRO REST
 * management API, and reports which certificate an endpoint serves. Each public management call
 * builds its own HttpClient, logs in, and sends the returned session id as a cookie on later
 * requests on that client, so calls share no session. Uploading leaves the bound certkey
 * unchanged; only UpdateCertKeyAsync re-points it, so files are uploaded first and the certkey is
 * updated second. The served-thumbprint check goes through a separate probe and uses no management
 * credentials.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using ControlPlane.Core.Security;

namespace Agent.Installers.NetScaler;

public record NetScalerFileRef(string CertFile, string KeyFile);

public record NetScalerCertKey(NetScalerFileRef Files, string? Thumbprint);

public interface INetScalerNitroClient
{
    Task<NetScalerCertKey?> GetCertKeyAsync(NetScalerConnection conn, string certKeyName, CancellationToken ct);
    Task<NetScalerFileRef> UploadCertAndKeyAsync(NetScalerConnection conn, string name, string certPem, string keyPem, CancellationToken ct);
    Task UpdateCertKeyAsync(NetScalerConnection conn, string certKeyName, NetScalerFileRef files, CancellationToken ct);
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
    Task TestConnectionAsync(NetScalerConnection conn, CancellationToken ct);
}

/// <summary>
/// Implementación del puerto NITRO sobre la API REST NITRO v1 versionada de NetScaler.
/// Los certificados y claves se cargan como archivos en /nsconfig/ssl vía POST /nitro/v1/config/systemfile.
/// </summary>
public sealed class NetScalerNitroClient : INetScalerNitroClient
{
    private static HttpClient ManagementClient(NetScalerConnection conn) => new(
        ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, "netscaler:" + conn.Host))
    { BaseAddress = new Uri($"https://{conn.Host}") };

    /// <summary>
    /// A non-success status throws from EnsureSuccessStatusCode, and a reply without "sessionid"
    /// throws from GetProperty.
    /// </summary>
    private static async Task<string> LoginAsync(
        HttpClient http,
        NetScalerConnection conn,
        CancellationToken ct)
    {
        var resp = await http.PostAsJsonAsync(
            "/nitro/v1/config/login",
            new { login = new { username = conn.Username, password = conn.Password } }, ct);
        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return doc.RootElement.GetProperty("sessionid").GetString()!;
    }

    /// <summary>
    /// The header is set on each request rather than on the client, so every request built after
    /// login must call this.
    /// </summary>
    private static void AddAuth(HttpRequestMessage req, string sessionId) =>
        req.Headers.Add("Cookie", $"NITRO_AUTH_TOKEN={sessionId}");

    public async Task<NetScalerCertKey?> GetCertKeyAsync(
        NetScalerConnection conn,
        string certKeyName,
        CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var sessionId = await LoginAsync(http, conn, ct);

        // The certkey name is escaped, so a name with spaces or slashes stays one path segment.
        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            $"/nitro/v1/config/sslcertkey/{Uri.EscapeDataString(certKeyName)}");
        AddAuth(req, sessionId);

        var resp = await http.SendAsync(req, ct);
        // An unknown certkey comes back as null instead of an exception, and the caller decides
        // whether that is an error.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return null;
        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var cks = doc.RootElement.GetProperty("sslcertkey");
        // An empty or non-array "sslcertkey" also yields null, and only the first entry is read.
        if (cks.ValueKind != JsonValueKind.Array || cks.GetArrayLength() == 0)
            return null;

        var first = cks[0];

        // A missing or JSON-null cert or key property becomes an empty string instead of failing.
        var certFile = first.TryGetProperty("cert", out var certProp) ? certProp.GetString() ?? "" : "";
        var keyFile = first.TryGetProperty("key", out var keyProp) ? keyProp.GetString() ?? "" : "";

        // The thumbprint is always null here, because only file names are read from the device.
        return new NetScalerCertKey(new NetScalerFileRef(certFile, keyFile), null);
    }

    public async Task<NetScalerFileRef> UploadCertAndKeyAsync(
        NetScalerConnection conn,
        string name,
        string certPem,
        string keyPem,
        CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var sid = await LoginAsync(http, conn, ct);

        // For example, the name "web-1A2B" gives "web-1A2B.crt" and "web-1A2B.key". These exact
        // names are returned and later passed to UpdateCertKeyAsync.
        var certFile = name + ".crt";
        var keyFile = name + ".key";

        // The cert is uploaded before the key. If the key upload fails, the cert file is left
        // uploaded and no bound file is changed; a retry finds it there.
        await UploadFileAsync(http, sid, certFile, certPem, ct);
        await UploadFileAsync(http, sid, keyFile, keyPem, ct);

        return new NetScalerFileRef(certFile, keyFile);
    }

    private static async Task UploadFileAsync(
        HttpClient http,
        string sid,
        string fileName,
        string pem,
        CancellationToken ct)
    {
        // The PEM text is encoded as UTF-8 and then as base64 to match the BASE64 fileencoding
        // below.
        var b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(pem));

        using var req = new HttpRequestMessage(HttpMethod.Post, "/nitro/v1/config/systemfile");
        AddAuth(req, sid);
        req.Content = JsonContent.Create(
            new
            {
                systemfile = new
                {
                    filename = fileName,
                    filelocation = "/nsconfig/ssl",
                    filecontent = b64,
                    fileencoding = "BASE64",
                },
            });

        var resp = await http.SendAsync(req, ct);
        // The device refuses to create a file that exists. The names come from the certificate, so
        // a file already there (a retried or repeated install) holds this same material.
        if (resp.StatusCode == HttpStatusCode.Conflict)
            return;
        resp.EnsureSuccessStatusCode();
    }

    public async Task UpdateCertKeyAsync(
        NetScalerConnection conn,
        string certKeyName,
        NetScalerFileRef files,
        CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var sid = await LoginAsync(http, conn, ct);

        // Re-points the named certkey at file names expected to exist already in /nsconfig/ssl.
        // The certkey name goes in the body, so it needs no URL escaping.
        using var req = new HttpRequestMessage(
            HttpMethod.Post,
            "/nitro/v1/config/sslcertkey?action=update");
        AddAuth(req, sid);
        req.Content = JsonContent.Create(
            new
            {
                sslcertkey = new
                {
                    certkey = certKeyName,
                    cert = files.CertFile,
                    key = files.KeyFile,
                },
            });

        var resp = await http.SendAsync(req, ct);
        // Unlike GetCertKeyAsync, no status is treated specially here, so any failure is raised as
        // an exception.
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Success shows only that login worked, and login failures reach the caller as exceptions.
    /// </summary>
    public async Task TestConnectionAsync(NetScalerConnection conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        await LoginAsync(http, conn, ct);
    }

    /// <summary>
    /// Connects to the given host and port, not the management address, so it checks what clients
    /// of that endpoint see.
    /// </summary>
    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
