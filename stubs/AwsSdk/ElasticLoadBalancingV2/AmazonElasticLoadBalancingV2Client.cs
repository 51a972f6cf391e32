// Stands in for the AWS SDK package AWSSDK.ElasticLoadBalancingV2; talks to the real AWS wire protocol
// (the ELBv2 Query API, version 2015-12-01, over a SigV4-signed POST with an XML answer).
namespace Amazon.ElasticLoadBalancingV2;

using Amazon.ElasticLoadBalancingV2.Model;
using Amazon.Runtime;
using Amazon.StandIn;
using System.Xml.Linq;

/// <summary>ELBv2 client for the operation the installer uses.</summary>
public sealed class AmazonElasticLoadBalancingV2Client(AWSCredentials credentials, RegionEndpoint region) : IDisposable
{
    private readonly AwsWire _wire = new(credentials, region, "elasticloadbalancing", "ELASTIC_LOAD_BALANCING_V2");

    /// <summary>
    /// Adds certificates to a listener's certificate list; an error answer throws an
    /// <see cref="AmazonServiceException"/> with the service's code and message.
    /// </summary>
    public async Task<AddListenerCertificatesResponse> AddListenerCertificatesAsync(
        AddListenerCertificatesRequest request, CancellationToken cancellationToken = default)
    {
        var form = new List<string>
            { "Action=AddListenerCertificates", "Version=2015-12-01", "ListenerArn=" + Uri.EscapeDataString(request.ListenerArn) };
        for (var i = 0; i < request.Certificates.Count; i++)
            form.Add($"Certificates.member.{i + 1}.CertificateArn=" + Uri.EscapeDataString(request.Certificates[i].CertificateArn));
        var (status, text, requestId) = await _wire.PostAsync("application/x-www-form-urlencoded; charset=utf-8",
            string.Join('&', form), null, cancellationToken);
        var xml = XDocument.Parse(text);
        string Value(string name) => xml.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        requestId = Value("RequestId") ?? requestId;
        if ((int)status >= 300)
            throw new AmazonServiceException(Value("Message"), AwsWire.ErrorTypeOf(status), Value("Code"), requestId, status);
        return new AddListenerCertificatesResponse
        {
            HttpStatusCode = status,
            ResponseMetadata = new ResponseMetadata { RequestId = requestId },
        };
    }

    public void Dispose() => _wire.Dispose();
}
