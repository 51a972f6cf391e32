// Stands in for the AWS SDK package AWSSDK.CertificateManager; talks to the real AWS wire protocol
// (ACM JSON 1.1 over a SigV4-signed POST).
namespace Amazon.CertificateManager;

using Amazon.CertificateManager.Model;
using Amazon.Runtime;
using Amazon.StandIn;
using System.Text.Json.Nodes;

/// <summary>ACM client for the operations the installer uses.</summary>
public sealed class AmazonCertificateManagerClient(AWSCredentials credentials, RegionEndpoint region) : IDisposable
{
    private readonly AwsWire _wire = new(credentials, region, "acm", "ACM");

    /// <summary>Imports a certificate, or replaces the one under <see cref="ImportCertificateRequest.CertificateArn"/>.</summary>
    public async Task<ImportCertificateResponse> ImportCertificateAsync(ImportCertificateRequest request,
        CancellationToken cancellationToken = default)
    {
        var body = new JsonObject
        {
            ["Certificate"] = Convert.ToBase64String(request.Certificate.ToArray()),
            ["PrivateKey"] = Convert.ToBase64String(request.PrivateKey.ToArray()),
        };
        if (request.CertificateChain != null) body["CertificateChain"] = Convert.ToBase64String(request.CertificateChain.ToArray());
        if (request.CertificateArn != null) body["CertificateArn"] = request.CertificateArn;
        var (json, r) = await CallAsync("ImportCertificate", body, new ImportCertificateResponse(), cancellationToken);
        r.CertificateArn = (string)json["CertificateArn"];
        return r;
    }

    /// <summary>Returns the PEM certificate stored under an ARN.</summary>
    public async Task<GetCertificateResponse> GetCertificateAsync(GetCertificateRequest request,
        CancellationToken cancellationToken = default)
    {
        var (json, r) = await CallAsync("GetCertificate", new JsonObject { ["CertificateArn"] = request.CertificateArn },
            new GetCertificateResponse(), cancellationToken);
        r.Certificate = (string)json["Certificate"];
        return r;
    }

    /// <summary>Lists one page of certificates.</summary>
    public async Task<ListCertificatesResponse> ListCertificatesAsync(ListCertificatesRequest request,
        CancellationToken cancellationToken = default)
    {
        var body = new JsonObject();
        if (request.MaxItems.HasValue) body["MaxItems"] = request.MaxItems.Value;
        return (await CallAsync("ListCertificates", body, new ListCertificatesResponse(), cancellationToken)).Response;
    }

    /// <summary>
    /// Posts one operation; an error answer throws <see cref="ResourceNotFoundException"/> for that
    /// code, otherwise an <see cref="AmazonServiceException"/> with the service's code and message.
    /// </summary>
    private async Task<(JsonNode Json, T Response)> CallAsync<T>(string operation, JsonObject body, T response,
        CancellationToken ct) where T : AmazonWebServiceResponse
    {
        var (status, text, requestId) = await _wire.PostAsync("application/x-amz-json-1.1", body.ToJsonString(),
            "CertificateManager." + operation, ct);
        // A body that is not JSON (say, a proxy's error page) leaves the status as the code.
        var json = text.StartsWith('{') ? JsonNode.Parse(text) : new JsonObject();
        if ((int)status >= 300)
        {
            // "__type" may carry a namespace prefix ending in '#'.
            var code = ((string)json["__type"] ?? status.ToString()).Split('#')[^1];
            var message = (string)(json["message"] ?? json["Message"]) ?? text;
            var type = AwsWire.ErrorTypeOf(status);
            throw code == nameof(ResourceNotFoundException)
                ? new ResourceNotFoundException(message, type, code, requestId, status)
                : new AmazonServiceException(message, type, code, requestId, status);
        }
        response.HttpStatusCode = status;
        response.ResponseMetadata = new ResponseMetadata { RequestId = requestId };
        return (json, response);
    }

    public void Dispose() => _wire.Dispose();
}
