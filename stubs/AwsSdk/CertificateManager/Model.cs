// Stands in for the AWS SDK package AWSSDK.CertificateManager; talks to the real AWS wire protocol
// (these are the request, response and error shapes of ACM's JSON 1.1 API).
namespace Amazon.CertificateManager.Model;

using Amazon.Runtime;
using System.Net;

/// <summary>ImportCertificate input; the PEM blobs travel base64-encoded.</summary>
public sealed class ImportCertificateRequest : AmazonWebServiceRequest
{
    public MemoryStream Certificate { get; set; }
    public MemoryStream PrivateKey { get; set; }
    public MemoryStream CertificateChain { get; set; }
    public string CertificateArn { get; set; }
}

public sealed class ImportCertificateResponse : AmazonWebServiceResponse
{
    public string CertificateArn { get; set; }
}

public sealed class GetCertificateRequest : AmazonWebServiceRequest
{
    public string CertificateArn { get; set; }
}

public sealed class GetCertificateResponse : AmazonWebServiceResponse
{
    /// <summary>The certificate in PEM.</summary>
    public string Certificate { get; set; }
}

public sealed class ListCertificatesRequest : AmazonWebServiceRequest
{
    public int? MaxItems { get; set; }
}

public sealed class ListCertificatesResponse : AmazonWebServiceResponse;

/// <summary>ACM's answer for an ARN it does not hold.</summary>
public sealed class ResourceNotFoundException(string message, ErrorType errorType, string errorCode,
    string requestId, HttpStatusCode statusCode)
    : AmazonServiceException(message, errorType, errorCode, requestId, statusCode);
