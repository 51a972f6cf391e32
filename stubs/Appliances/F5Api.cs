// Stands in for the iControl REST API of an F5 BIG-IP (not to be had here): token login, file-transfer
// uploads, ssl-cert / ssl-key file objects and client-ssl profiles, each profile's certificate served on the
// loopback TLS port it was configured with.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Appliances.StandIn;

public static class F5Api
{
    private const string Downloads = "file:/var/config/rest/downloads/";

    public static void Map(WebApplication app, StandInCredentials credentials, IConfigurationSection sites, CancellationToken stopping)
    {
        var tokens = new ConcurrentDictionary<string, byte>();
        var uploads = new ConcurrentDictionary<string, byte[]>();
        // Installed file objects by full path ("/Common/web.crt") → PEM; profiles by "~Partition~name".
        var files = new ConcurrentDictionary<string, string>();
        var profiles = new ConcurrentDictionary<string, (string Cert, string Key)>();
        foreach (var site in sites.GetChildren())
        {
            var (cert, key) = Pem.SelfSigned(site.Key);
            files[$"/Common/{site.Key}-initial.crt"] = cert;
            files[$"/Common/{site.Key}-initial.key"] = key;
            var id = $"~Common~{site.Key}";
            profiles[id] = ($"/Common/{site.Key}-initial.crt", $"/Common/{site.Key}-initial.key");
            Pem.Serve(int.Parse(site.Value!), () => Pem.Load(files.GetValueOrDefault(profiles[id].Cert), files.GetValueOrDefault(profiles[id].Key)), stopping);
        }

        static IResult Fail(int code, string message) => Results.Json(new { code, message }, statusCode: code);
        var refused = Fail(401, "Not logged in: the X-F5-Auth-Token is missing or unknown.");
        bool Authorized(HttpRequest r) => r.Headers["X-F5-Auth-Token"].ToString() is { Length: > 0 } t && tokens.ContainsKey(t);
        IResult ProfileJson(string id) => Results.Json(new
        {
            kind = "tm:ltm:profile:client-ssl:client-sslstate", name = id.Split('~')[2], partition = id.Split('~')[1],
            fullPath = id.Replace('~', '/'), cert = profiles[id].Cert, key = profiles[id].Key,
        });

        app.MapPost("/mgmt/shared/authn/login", async (HttpRequest r) =>
        {
            var body = await r.ReadFromJsonAsync<JsonObject>();
            if ((string?)body?["username"] != credentials.Username || (string?)body?["password"] != credentials.Password)
                return Fail(401, "Authentication failed.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            // Tokens here are kept until the process ends and never time out, unlike the device,
            // where a login token expires after its timeout.
            tokens[token] = 0;
            return Results.Json(new { username = credentials.Username, token = new { token, userName = credentials.Username } });
        });

        // One chunk per request: Content-Range "bytes FROM-TO/TOTAL" places the body in the staged file.
        app.MapPost("/mgmt/shared/file-transfer/uploads/{name}", async (string name, HttpRequest r) =>
        {
            if (!Authorized(r)) return refused;
            var range = System.Net.Http.Headers.ContentRangeHeaderValue.TryParse(r.Headers.ContentRange, out var cr) ? cr : null;
            if (range is not { From: { } from, Length: { } total } || from + r.ContentLength > total)
                return Fail(400, "Content-Range is required.");
            var staged = uploads.AddOrUpdate(name, _ => new byte[total], (_, old) => old.Length == total ? old : new byte[total]);
            using var body = new MemoryStream();
            await r.Body.CopyToAsync(body);
            body.ToArray().CopyTo(staged, from);
            return Results.Json(new { remainingByteCount = total - from - body.Length, totalByteCount = total, localFilePath = Downloads[5..] + name });
        });

        app.MapPost("/mgmt/tm/sys/file/{kind}", async (string kind, HttpRequest r) =>
        {
            if (!Authorized(r)) return refused;
            if (kind is not ("ssl-cert" or "ssl-key")) return Fail(404, $"Unknown file kind {kind}.");
            var body = await r.ReadFromJsonAsync<JsonObject>();
            var (name, partition, source) = ((string?)body?["name"], (string?)body?["partition"] ?? "Common", (string?)body?["sourcePath"] ?? "");
            if (string.IsNullOrEmpty(name)) return Fail(400, "name is required.");
            if (!source.StartsWith(Downloads) || !uploads.TryGetValue(source[Downloads.Length..], out var bytes))
                return Fail(400, $"The source file {source} was not found.");
            var pem = System.Text.Encoding.UTF8.GetString(bytes);
            if (kind == "ssl-cert" ? Pem.Sha256(pem) is null : !pem.Contains("PRIVATE KEY-----"))
                return Fail(400, $"{name}: the file is not a valid {kind}.");
            // A file object already at this path is silently replaced here, whereas the device
            // refuses to create an object that already exists.
            files[$"/{partition}/{name}"] = pem;
            return Results.Json(new { kind = $"tm:sys:file:{kind}:{kind}state", name, partition, fullPath = $"/{partition}/{name}" });
        });

        app.MapGet("/mgmt/tm/ltm/profile/client-ssl/{id}", (string id, HttpRequest r) =>
            !Authorized(r) ? refused
            : profiles.ContainsKey(id) ? ProfileJson(id)
            : Fail(404, $"The requested client-ssl profile ({id.Replace('~', '/')}) was not found."));

        // Only cert and key change; both must name installed objects that pair.
        app.MapMethods("/mgmt/tm/ltm/profile/client-ssl/{id}", ["PATCH"], async (string id, HttpRequest r) =>
        {
            if (!Authorized(r)) return refused;
            if (!profiles.TryGetValue(id, out var current))
                return Fail(404, $"The requested client-ssl profile ({id.Replace('~', '/')}) was not found.");
            var body = await r.ReadFromJsonAsync<JsonObject>();
            var (cert, key) = ((string?)body?["cert"] ?? current.Cert, (string?)body?["key"] ?? current.Key);
            if (!files.TryGetValue(cert, out var certPem) || !files.TryGetValue(key, out var keyPem))
                return Fail(400, $"The certificate ({cert}) or key ({key}) was not found.");
            if (!Pem.Pairs(certPem, keyPem)) return Fail(400, $"The key ({key}) does not match the certificate ({cert}).");
            profiles[id] = (cert, key);
            return ProfileJson(id);
        });
    }
}
