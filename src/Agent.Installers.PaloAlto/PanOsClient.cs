/*
 * Talks to the PAN-OS XML API over HTTPS. Each public method builds its own pinned HttpClient and
 * sends a query-string request carrying the API key. Every reply goes through EnsureSuccess, so
 * both a non-2xx HTTP status and a reply whose root status is not success raise an exception.
 * Configuration calls address the SSL/TLS service profile by an XPath under the chosen vsys.
 * Importing uploads the certificate, then its private key re-encrypted under a one-off passphrase.
 * The commit call waits for the queued job to finish before returning.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using ControlPlane.Core.Security;

namespace Agent.Installers.PaloAlto;

/// API XML de PAN-OS: /api/?type=import|config|commit|op. Fija el certificado de gestión por
/// thumbprint propio. Las operaciones devuelven XML y se validan por status="success".
public sealed class PanOsClient : IPanOsClient
{
    /// <summary>
    /// A new client and handler are created per call and disposed by each caller's using. The
    /// handler comes from ManagementTlsPinning with the connection's management thumbprint.
    /// </summary>
    private static HttpClient ManagementClient(PaloAltoConnection conn) =>
        new(ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, $"paloalto:{conn.Host}"))
        {
            BaseAddress = new Uri($"https://{conn.Host}")
        };

    /// <summary>
    /// A null or empty Vsys falls back to vsys1, both in the profile XPath and in the import query.
    /// </summary>
    private static string Vsys(PaloAltoConnection conn) => string.IsNullOrEmpty(conn.Vsys) ? "vsys1" : conn.Vsys!;

    private static string ProfileXpath(PaloAltoConnection conn, string profile) =>
        $"/config/devices/entry[@name='localhost.localdomain']/vsys/entry[@name='{Vsys(conn)}']" +
        $"/ssl-tls-service-profile/entry[@name='{profile}']";

    private static XElement EnsureSuccess(string xml)
    {
        // XDocument.Parse throws on a body that is not XML, and a missing root is treated as a
        // failure.
        var root = XDocument.Parse(xml).Root ?? throw new InvalidOperationException("Respuesta PAN-OS vacía.");
        var status = root.Attribute("status")?.Value;
        // A missing status attribute gives null, which fails the same way as any value other than
        // success, compared ignoring case.
        if (!string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"PAN-OS respondió status='{status}'.");
        return root;
    }

    public async Task<string?> GetProfileCertificateNameAsync(PaloAltoConnection conn, string profileName, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var url = "/api/?type=config&action=get&xpath=" + Uri.EscapeDataString(ProfileXpath(conn, profileName))
                  + "&key=" + Uri.EscapeDataString(conn.ApiKey);
        var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        var root = EnsureSuccess(await resp.Content.ReadAsStringAsync(ct));
        // Returns the text of the first certificate element anywhere in the reply, or null when
        // none is present.
        return root.Descendants("certificate").FirstOrDefault()?.Value;
    }

    public async Task ImportCertificateAsync(PaloAltoConnection conn, string certName, string certPem, string privateKeyPem, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        // The certificate is uploaded first. The key follows under the same certificate-name,
        // reusing this one client.
        await ImportOneAsync(http, conn, "certificate", certName, certPem, null, ct);
        // Passphrase aleatoria para importar la clave privada; nunca se persiste.
        var keyPassphrase = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The key travels encrypted under that passphrase (encrypted PKCS#8), which the firewall
        // uses to decrypt it.
        using var pair = X509Certificate2.CreateFromPem(certPem, privateKeyPem);
        using AsymmetricAlgorithm key = (AsymmetricAlgorithm?)pair.GetRSAPrivateKey() ?? pair.GetECDsaPrivateKey()!;
        // The key, RSA or ECDSA, comes from the pair built from both PEMs. It is exported as
        // encrypted PKCS#8 PEM under the random passphrase.
        var encryptedKeyPem = key.ExportEncryptedPkcs8PrivateKeyPem(keyPassphrase,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000));
        // The passphrase travels in the query, so the device can decrypt the key it receives.
        await ImportOneAsync(http, conn, "private-key", certName, encryptedKeyPem, keyPassphrase, ct);
    }

    private static async Task ImportOneAsync(HttpClient http, PaloAltoConnection conn, string category, string certName, string pem, string? passphrase, CancellationToken ct)
    {
        var url = $"/api/?type=import&category={category}&certificate-name={Uri.EscapeDataString(certName)}" +
                  $"&format=pem&vsys={Uri.EscapeDataString(Vsys(conn))}&key={Uri.EscapeDataString(conn.ApiKey)}";
        // Only the private-key upload passes a passphrase; the certificate upload leaves the
        // parameter out.
        if (passphrase is not null) url += "&passphrase=" + Uri.EscapeDataString(passphrase);

        using var form = new MultipartFormDataContent();
        // The PEM text is ASCII and is sent as a multipart part named file, with certName plus
        // .pem as its file name.
        var bytes = Encoding.ASCII.GetBytes(pem);
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", certName + ".pem");

        var resp = await http.PostAsync(url, form, ct);
        resp.EnsureSuccessStatusCode();
        EnsureSuccess(await resp.Content.ReadAsStringAsync(ct));
    }

    public async Task SetProfileCertificateAsync(PaloAltoConnection conn, string profileName, string certName, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        // XElement escapes the name as XML text, so a&b becomes <certificate>a&amp;b</certificate>
        // before the whole element is URL-encoded.
        var element = new XElement("certificate", certName).ToString(SaveOptions.DisableFormatting);
        var url = $"/api/?type=config&action=set&xpath={Uri.EscapeDataString(ProfileXpath(conn, profileName))}" +
                  $"&element={Uri.EscapeDataString(element)}&key={Uri.EscapeDataString(conn.ApiKey)}";
        // The set action goes out as a GET, with the XPath, element and key all in the query.
        var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        EnsureSuccess(await resp.Content.ReadAsStringAsync(ct));
    }

    public async Task CommitAsync(PaloAltoConnection conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var url = "/api/?type=commit&cmd=" + Uri.EscapeDataString("<commit></commit>")
                  + "&key=" + Uri.EscapeDataString(conn.ApiKey);
        var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        var root = EnsureSuccess(await resp.Content.ReadAsStringAsync(ct));
        // The commit only enqueues a job: the new configuration is active once the job finishes
        // (status FIN), and only a result of OK commits it. No job means nothing to commit.
        if (root.Descendants("job").FirstOrDefault()?.Value is not { Length: > 0 } jobId)
            return;
        // Builds a job-status query from the returned id; job 42 gives
        // <show><jobs><id>42</id></jobs></show>.
        var jobUrl = "/api/?type=op&cmd=" + Uri.EscapeDataString($"<show><jobs><id>{jobId}</id></jobs></show>")
                     + "&key=" + Uri.EscapeDataString(conn.ApiKey);
        // The loop has no iteration limit. It ends on a finished job, on an error, or when ct is
        // cancelled during the delay or a request.
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
            var jobResp = await http.GetAsync(jobUrl, ct);
            jobResp.EnsureSuccessStatusCode();
            // First() throws if a success reply contains no job element.
            var job = EnsureSuccess(await jobResp.Content.ReadAsStringAsync(ct)).Descendants("job").First();
            // Any status other than FIN, including a missing one, means waiting another second;
            // the comparison is case-sensitive.
            if (job.Element("status")?.Value != "FIN")
                continue;
            // A missing result also counts as failure, and the message then shows an empty result
            // value.
            if (job.Element("result")?.Value != "OK")
                throw new InvalidOperationException($"PAN-OS: el commit (job {jobId}) terminó con result='{job.Element("result")?.Value}'.");
            return;
        }
    }

    public async Task TestConnectionAsync(PaloAltoConnection conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        // Runs a show command that changes no configuration, yet still exercises the pinned TLS
        // connection, the API key and the success check.
        var url = "/api/?type=op&cmd=" + Uri.EscapeDataString("<show><system><info></info></system></show>")
                  + "&key=" + Uri.EscapeDataString(conn.ApiKey);
        var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        EnsureSuccess(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Served-certificate lookup is handed to ServedCertificateProbe with only the host and port,
    /// without the management connection or its pinning.
    /// </summary>
    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
