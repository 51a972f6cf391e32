// Stands in for the NITRO REST API of a NetScaler (not to be had here): session login, system files under
// /nsconfig/ssl and sslcertkey objects, each certkey's certificate served on the loopback TLS port it was
// configured with.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Appliances.StandIn;

public static class NetScalerApi
{
    private const string SslFolder = "/nsconfig/ssl";

    public static void Map(WebApplication app, StandInCredentials credentials, IConfigurationSection sites, CancellationToken stopping)
    {
        var sessions = new ConcurrentDictionary<string, byte>();
        // System files by full path → text; certkeys by name → their file names (relative to /nsconfig/ssl).
        var files = new ConcurrentDictionary<string, string>();
        var certKeys = new ConcurrentDictionary<string, (string Cert, string Key)>();
        string PathOf(string file) => file.StartsWith('/') ? file : SslFolder + "/" + file;
        foreach (var site in sites.GetChildren())
        {
            var (cert, key) = Pem.SelfSigned(site.Key);
            files[PathOf(site.Key + "-initial.crt")] = cert;
            files[PathOf(site.Key + "-initial.key")] = key;
            certKeys[site.Key] = (site.Key + "-initial.crt", site.Key + "-initial.key");
            Pem.Serve(int.Parse(site.Value!), () => Pem.Load(files.GetValueOrDefault(PathOf(certKeys[site.Key].Cert)),
                files.GetValueOrDefault(PathOf(certKeys[site.Key].Key))), stopping);
        }

        // NITRO answers carry errorcode/message/severity beside the HTTP status.
        static IResult Answer(int status, string message = "Done", object? extra = null)
        {
            var body = new JsonObject { ["errorcode"] = status < 300 ? 0 : 1, ["message"] = message, ["severity"] = status < 300 ? "NONE" : "ERROR" };
            if (extra is not null) body["sslcertkey"] = System.Text.Json.JsonSerializer.SerializeToNode(extra);
            return Results.Json(body, statusCode: status);
        }
        bool Authorized(HttpRequest r) => r.Cookies["NITRO_AUTH_TOKEN"] is { Length: > 0 } s && sessions.ContainsKey(s);
        IResult NotLoggedIn() => Answer(401, "Not logged in");

        app.MapPost("/nitro/v1/config/login", async (HttpRequest r) =>
        {
            var login = (await r.ReadFromJsonAsync<JsonObject>())?["login"];
            if ((string?)login?["username"] != credentials.Username || (string?)login?["password"] != credentials.Password)
                return Answer(401, "Invalid username or password");
            var sessionid = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            // Sessions here never expire; on the device a session ends after its idle timeout.
            sessions[sessionid] = 0;
            return Results.Json(new { errorcode = 0, message = "Done", severity = "NONE", sessionid }, statusCode: 201);
        });

        app.MapPost("/nitro/v1/config/systemfile", async (HttpRequest r) =>
        {
            if (!Authorized(r)) return NotLoggedIn();
            var file = (await r.ReadFromJsonAsync<JsonObject>())?["systemfile"];
            var (name, folder, content) = ((string?)file?["filename"], (string?)file?["filelocation"], (string?)file?["filecontent"]);
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(folder) || content is null || name.Contains('/'))
                return Answer(400, "filename, filelocation and filecontent are required");
            string text;
            try
            {
                // Without fileencoding BASE64 the content is stored as given here, while the
                // device expects filecontent in Base64.
                text = (string?)file?["fileencoding"] == "BASE64"
                    ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(content)) : content;
            }
            catch (FormatException) { return Answer(400, "filecontent is not BASE64"); }
            // Like the device, an existing file is not replaced.
            return files.TryAdd(folder.TrimEnd('/') + "/" + name, text) ? Answer(201) : Answer(409, "File already exists");
        });

        app.MapGet("/nitro/v1/config/sslcertkey/{name}", (string name, HttpRequest r) =>
            !Authorized(r) ? NotLoggedIn()
            : certKeys.TryGetValue(name, out var ck) ? Answer(200, extra: new[] { new { certkey = name, cert = ck.Cert, key = ck.Key } })
            : Answer(404, $"No such resource [certkey, {name}]"));

        // action=update re-points an existing certkey at files already under /nsconfig/ssl that pair.
        app.MapPost("/nitro/v1/config/sslcertkey", async (string? action, HttpRequest r) =>
        {
            if (!Authorized(r)) return NotLoggedIn();
            // Adding a new certkey, which the device does with a plain POST, is refused here; only
            // updates of the configured certkeys work.
            if (action != "update") return Answer(400, "Only action=update is supported");
            var body = (await r.ReadFromJsonAsync<JsonObject>())?["sslcertkey"];
            var (name, cert, key) = ((string?)body?["certkey"] ?? "", (string?)body?["cert"] ?? "", (string?)body?["key"] ?? "");
            if (!certKeys.ContainsKey(name)) return Answer(404, $"No such resource [certkey, {name}]");
            if (!files.TryGetValue(PathOf(cert), out var certPem) || !files.TryGetValue(PathOf(key), out var keyPem))
                return Answer(404, $"File not found: {cert} / {key}");
            if (!Pem.Pairs(certPem, keyPem)) return Answer(400, "Certificate and private key do not match");
            certKeys[name] = (cert, key);
            return Answer(200);
        });
    }
}
