// Stands in for the certificates endpoints of the DigitalOcean API v2 (not to be had here): bearer-token check,
// list, upload of a custom certificate and delete; each configured site serves, on its loopback TLS port, the
// newest uploaded certificate whose name begins with the site's name, as the app using them would.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Appliances.StandIn;

public static class DigitalOceanApi
{
    private sealed record Certificate(string Id, string Name, string Leaf, string Key, string Chain, DateTimeOffset CreatedAt);

    public static void Map(WebApplication app, StandInCredentials credentials, IConfigurationSection sites, CancellationToken stopping)
    {
        var certificates = new ConcurrentDictionary<string, Certificate>();
        Certificate Add(string name, string leaf, string key, string chain)
        {
            var added = new Certificate(Guid.NewGuid().ToString(), name, leaf, key, chain, DateTimeOffset.UtcNow);
            return certificates[added.Id] = added;
        }
        foreach (var site in sites.GetChildren())
        {
            var (cert, key) = Pem.SelfSigned(site.Key);
            Add(site.Key + "-initial", cert, key, "");
            Pem.Serve(int.Parse(site.Value!), () => certificates.Values.Where(c => c.Name.StartsWith(site.Key, StringComparison.Ordinal))
                .MaxBy(c => c.CreatedAt) is { } newest ? Pem.Load(newest.Leaf, newest.Key) : null, stopping);
        }

        static IResult Error(int status, string id, string message) => Results.Json(new { id, message }, statusCode: status);
        bool Authorized(HttpRequest r) => r.Headers.Authorization.ToString() == "Bearer " + credentials.Token;
        static object Json(Certificate c)
        {
            using var x = X509Certificate2.CreateFromPem(c.Leaf);
            // dns_names here holds at most one entry, the single DNS name GetNameInfo takes from
            // the leaf, whereas the real API lists every name the certificate covers.
            return new
            {
                id = c.Id, name = c.Name, type = "custom", state = "verified", created_at = c.CreatedAt.ToString("O"),
                not_after = x.NotAfter.ToUniversalTime().ToString("O"), sha1_fingerprint = x.Thumbprint.ToLowerInvariant(),
                dns_names = x.GetNameInfo(X509NameType.DnsName, false) is { Length: > 0 } dns ? new[] { dns } : [],
            };
        }
        var unauthorized = Error(401, "Unauthorized", "Unable to authenticate you");

        app.MapGet("/v2/certificates", (int? per_page, int? page, HttpRequest r) =>
        {
            if (!Authorized(r)) return unauthorized;
            var size = Math.Clamp(per_page ?? 20, 1, 200);
            var all = certificates.Values.OrderBy(c => c.CreatedAt).ToList();
            // links stays empty here even when more pages remain; the real API puts page links
            // there in that case.
            return Results.Json(new
            {
                certificates = all.Skip((Math.Max(page ?? 1, 1) - 1) * size).Take(size).Select(Json),
                links = new { }, meta = new { total = all.Count },
            });
        });

        app.MapPost("/v2/certificates", async (HttpRequest r) =>
        {
            if (!Authorized(r)) return unauthorized;
            var body = await r.ReadFromJsonAsync<JsonObject>();
            var (name, leaf, key) = ((string?)body?["name"], (string?)body?["leaf_certificate"], (string?)body?["private_key"]);
            if ((string?)body?["type"] != "custom") return Error(422, "unprocessable_entity", "Only custom certificates can be uploaded here.");
            if (string.IsNullOrWhiteSpace(name)) return Error(422, "unprocessable_entity", "name is required.");
            if (!Pem.Pairs(leaf, key)) return Error(422, "unprocessable_entity", "The private key does not match the leaf certificate.");
            return Results.Json(new { certificate = Json(Add(name, leaf!, key!, (string?)body?["certificate_chain"] ?? "")) }, statusCode: 201);
        });

        app.MapDelete("/v2/certificates/{id}", (string id, HttpRequest r) =>
            !Authorized(r) ? unauthorized
            : certificates.TryRemove(id, out _) ? Results.NoContent()
            : Error(404, "not_found", "The resource you were accessing could not be found."));
    }
}
