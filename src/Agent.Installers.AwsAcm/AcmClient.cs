/*
 * Carries out the `IAcmClient` calls against the AWS SDK. Each call builds a new ACM or ELBv2
 * client from the connection's credentials and region, sends one request and disposes the client
 * when the method ends. Imports send PEM text as byte streams and return the ARN that ACM reports.
 * Thumbprint lookup fetches the stored certificate and hashes its DER bytes, and an unknown ARN
 * gives null. The served-endpoint thumbprint goes to a shared TLS probe and does not use AWS.
 */
namespace Agent.Installers.AwsAcm;

using Amazon.CertificateManager;
using Amazon.CertificateManager.Model;
using Amazon.ElasticLoadBalancingV2;
using Amazon.ElasticLoadBalancingV2.Model;
using Amazon.Runtime;
using System.Security.Cryptography.X509Certificates;

/// <summary>Adaptador real al AWS SDK. Es código de pegamento: las pruebas usan un mock de IAcmClient.</summary>
public sealed class AcmClient : IAcmClient
{
    /// <summary>
    /// A null or empty session token selects plain key-pair credentials; any other token selects
    /// temporary session credentials, which need all three values.
    /// </summary>
    private static AWSCredentials Credentials(AwsAcmConnection conn) =>
        string.IsNullOrEmpty(conn.SessionToken)
            ? new BasicAWSCredentials(conn.AccessKeyId, conn.SecretAccessKey)
            : new SessionAWSCredentials(conn.AccessKeyId, conn.SecretAccessKey, conn.SessionToken);

    /// <summary>
    /// The region name, for example "eu-west-1", is resolved to an endpoint; the caller owns and
    /// disposes the returned client.
    /// </summary>
    private static AmazonCertificateManagerClient AcmFor(AwsAcmConnection conn) =>
        new(Credentials(conn), Amazon.RegionEndpoint.GetBySystemName(conn.Region));

    private static AmazonElasticLoadBalancingV2Client ElbFor(AwsAcmConnection conn) =>
        new(Credentials(conn), Amazon.RegionEndpoint.GetBySystemName(conn.Region));

    public async Task<string> ImportCertificateAsync(AwsAcmConnection conn, string? existingArn,
        string certPem, string chainPem, string privateKeyPem, CancellationToken ct)
    {
        using var acm = AcmFor(conn);
        var req = new ImportCertificateRequest
        {
            Certificate = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(certPem)),
            PrivateKey = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(privateKeyPem)),
        };
        // The chain is optional: an empty string leaves it unset rather than sending an empty
        // stream.
        if (!string.IsNullOrEmpty(chainPem))
            req.CertificateChain = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(chainPem));
        // Without an ARN, ACM creates a new certificate with a new ARN.
        if (!string.IsNullOrEmpty(existingArn))
            req.CertificateArn = existingArn;          // re-importar reutilizando el mismo ARN
        var r = await acm.ImportCertificateAsync(req, ct);
        // When an ARN was passed in, this is the same ARN, which callers store as the current one.
        return r.CertificateArn;
    }

    public async Task<string?> GetCertificateThumbprintAsync(AwsAcmConnection conn, string arn, CancellationToken ct)
    {
        using var acm = AcmFor(conn);
        // Only a not-found error becomes null; any other SDK error reaches the caller.
        try
        {
            var r = await acm.GetCertificateAsync(new GetCertificateRequest { CertificateArn = arn }, ct);
            // An empty certificate body is treated like a missing one.
            if (string.IsNullOrEmpty(r.Certificate)) return null;
            using var cert = X509Certificate2.CreateFromPem(r.Certificate);
            // Uppercase hex of SHA-256 over the DER bytes, 64 characters, so it can be compared
            // with expected thumbprints ignoring case.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cert.RawData));
        }
        catch (ResourceNotFoundException) { return null; }
    }

    public async Task ReassociateListenerAsync(AwsAcmConnection conn, string listenerArn, string certificateArn,
        CancellationToken ct)
    {
        using var elb = ElbFor(conn);
        await elb.AddListenerCertificatesAsync(new AddListenerCertificatesRequest
        {
            ListenerArn = listenerArn,
            Certificates = new List<Amazon.ElasticLoadBalancingV2.Model.Certificate>
                { new() { CertificateArn = certificateArn } },
        }, ct);
    }

    public async Task TestConnectionAsync(AwsAcmConnection conn, CancellationToken ct)
    {
        using var acm = AcmFor(conn);
        // `MaxItems` of 1 keeps the reply small; bad credentials or region surface as an
        // exception.
        await acm.ListCertificatesAsync(new ListCertificatesRequest { MaxItems = 1 }, ct); // cheap reachable op
    }

    /// <summary>
    /// Needs no AWS credentials; it reads the certificate from a TLS handshake to host:port.
    /// </summary>
    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ControlPlane.Core.Security.ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
