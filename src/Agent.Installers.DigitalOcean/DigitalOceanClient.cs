/*
 * Wraps the DigitalOcean certificates REST API. Each call builds its own HttpClient from the
 * connection, using the connection's base URL or else the public address, and sends the token as a
 * bearer header. It then posts, deletes or lists certificates and throws on any non-success
 * status. Creating returns the new certificate's id from the response body. The served thumbprint
 * is read by a shared probe, not through the API.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ControlPlane.Core.Security;

namespace Agent.Installers.DigitalOcean;

public interface IDigitalOceanClient
{
    Task<string> CreateCertificateAsync(DigitalOceanConnection conn, string name, string leafPem, string privateKeyPem, string chainPem, CancellationToken ct);
    Task DeleteCertificateAsync(DigitalOceanConnection conn, string id, CancellationToken ct);
    Task TestConnectionAsync(DigitalOceanConnection conn, CancellationToken ct);
    Task<string> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

public sealed class DigitalOceanClient : IDigitalOceanClient
{
    private const string BaseAddress = "https://api.digitalocean.com";

    /// <summary>
    /// A new client is built per call and disposed by each caller's using; requests time out after
    /// 100 seconds.
    /// </summary>
    private static HttpClient Http(DigitalOceanConnection conn) => new()
    {
        BaseAddress = new Uri(conn.ApiBaseUrl ?? BaseAddress),
        Timeout = TimeSpan.FromSeconds(100),
        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", conn.ApiToken) },
    };

    public async Task<string> CreateCertificateAsync(DigitalOceanConnection conn, string name, string leafPem, string privateKeyPem, string chainPem, CancellationToken ct)
    {
        using var http = Http(conn);
        var resp = await http.PostAsJsonAsync("/v2/certificates", new
        {
            name,
            type = "custom",
            private_key = privateKeyPem,
            leaf_certificate = leafPem,
            certificate_chain = chainPem
        }, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // The id comes from certificate.id in the JSON body; if either property is absent,
        // GetProperty throws KeyNotFoundException.
        return doc.RootElement.GetProperty("certificate").GetProperty("id").GetString()!;
    }

    public async Task DeleteCertificateAsync(DigitalOceanConnection conn, string id, CancellationToken ct)
    {
        using var http = Http(conn);
        // The id is escaped so it stays a single path segment.
        var resp = await http.DeleteAsync("/v2/certificates/" + Uri.EscapeDataString(id), ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return; // rollback idempotente
        resp.EnsureSuccessStatusCode();
    }

    public async Task TestConnectionAsync(DigitalOceanConnection conn, CancellationToken ct)
    {
        using var http = Http(conn);
        // Asking for one certificate checks only the token and reachability, keeping the response
        // small.
        var resp = await http.GetAsync("/v2/certificates?per_page=1", ct);
        resp.EnsureSuccessStatusCode();
    }

    public Task<string> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
