// Stands in for the request pipeline of the AWS SDK packages AWSSDK.CertificateManager and
// AWSSDK.ElasticLoadBalancingV2; talks to the real AWS wire protocol (HTTP POST signed with SigV4).
namespace Amazon.StandIn;

using Amazon.Runtime;
using Amazon.Runtime.Internal.Auth;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

/// <summary>Sends one SigV4-signed POST to an AWS service endpoint and returns the raw answer.</summary>
internal sealed class AwsWire(AWSCredentials credentials, RegionEndpoint region, string service, string envSuffix)
    : IDisposable
{
    private readonly HttpClient _http = new();

    /// <summary>
    /// AWS_ENDPOINT_URL_{service} wins over AWS_ENDPOINT_URL; without either, the public regional
    /// endpoint of <paramref name="service"/>, which is also its signing name.
    /// </summary>
    private Uri Endpoint => new(Env("AWS_ENDPOINT_URL_" + envSuffix) ?? Env("AWS_ENDPOINT_URL")
        ?? $"https://{service}.{region.SystemName}.amazonaws.com");

    private static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

    /// <summary>Posts <paramref name="body"/>; <paramref name="target"/> fills X-Amz-Target when set.</summary>
    public async Task<(HttpStatusCode Status, string Body, string RequestId)> PostAsync(
        string contentType, string body, string target, CancellationToken ct)
    {
        var uri = Endpoint;
        var creds = await credentials.GetCredentialsAsync();
        var now = DateTime.UtcNow;
        // Lower-case names in ordinal order: the canonical header list SigV4 signs.
        var headers = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["content-type"] = contentType,
            ["host"] = uri.Authority,
            ["x-amz-date"] = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture),
        };
        if (creds.UseToken) headers["x-amz-security-token"] = creds.Token;
        if (target != null) headers["x-amz-target"] = target;
        var payload = Encoding.UTF8.GetBytes(body);
        var signedHeaders = string.Join(';', headers.Keys);
        var canonical = $"POST\n{uri.AbsolutePath}\n\n{string.Concat(headers.Select(h => $"{h.Key}:{h.Value}\n"))}\n"
            + $"{signedHeaders}\n{Convert.ToHexStringLower(SHA256.HashData(payload))}";
        var signature = AWS4Signer.ComputeSignature(creds, region.SystemName, now, service, signedHeaders, canonical);

        using var msg = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new ByteArrayContent(payload) };
        msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        foreach (var (name, value) in headers)
            if (name is not "content-type" and not "host") msg.Headers.TryAddWithoutValidation(name, value);
        msg.Headers.TryAddWithoutValidation("Authorization", signature.ForAuthorizationHeader);
        using var resp = await _http.SendAsync(msg, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        var requestId = resp.Headers.TryGetValues("x-amzn-RequestId", out var ids) ? ids.First() : null;
        return (resp.StatusCode, text, requestId);
    }

    /// <summary>A 5xx status is the service's fault, anything else the caller's.</summary>
    public static ErrorType ErrorTypeOf(HttpStatusCode status) =>
        (int)status >= 500 ? ErrorType.Receiver : ErrorType.Sender;

    public void Dispose() => _http.Dispose();
}
