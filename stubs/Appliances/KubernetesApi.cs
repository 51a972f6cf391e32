// Stands in for the Kubernetes API server's core/v1 namespaces and secrets endpoints (no cluster here):
// bearer-token check, get of a namespace, and get/create/replace/delete of Secrets with resourceVersion
// checks. A Secret configured "owned" belongs to another controller, which writes its own certificate back
// after every change made through the API.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace Appliances.StandIn;

public static class KubernetesApi
{
    public static void Map(WebApplication app, StandInCredentials credentials, IConfigurationSection secrets)
    {
        var gate = new object();
        var version = 0;
        var namespaces = new HashSet<string>();
        // Secrets by "namespace/name"; the owners' own objects by the same key.
        var stored = new Dictionary<string, JsonObject>();
        var owners = new Dictionary<string, JsonObject>();
        JsonObject Store(string id, JsonObject secret)
        {
            var metadata = secret["metadata"]!.AsObject();
            metadata["resourceVersion"] = (++version).ToString();
            metadata["uid"] ??= Guid.NewGuid().ToString();
            metadata["creationTimestamp"] ??= DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            return stored[id] = secret;
        }
        // The owner puts its own data back (or recreates the Secret) right after a change.
        void Reconcile(string id)
        {
            if (owners.TryGetValue(id, out var own))
                Store(id, (JsonObject)own.DeepClone());
        }
        foreach (var entry in secrets.GetChildren())
        {
            var ns = entry.Key.Split('/')[0];
            namespaces.Add(ns);
            if (entry.Value is not ("present" or "owned")) continue;
            var name = entry.Key.Split('/')[1];
            var (cert, key) = Pem.SelfSigned(name);
            var secret = new JsonObject
            {
                ["apiVersion"] = "v1", ["kind"] = "Secret", ["type"] = "kubernetes.io/tls",
                ["metadata"] = new JsonObject { ["name"] = name, ["namespace"] = ns },
                ["data"] = new JsonObject { ["tls.crt"] = Base64(cert), ["tls.key"] = Base64(key) },
            };
            if (entry.Value == "owned") owners[entry.Key] = (JsonObject)secret.DeepClone();
            Store(entry.Key, secret);
        }

        static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        static IResult Status(int code, string reason, string message) => Results.Json(new JsonObject
        {
            ["kind"] = "Status", ["apiVersion"] = "v1", ["metadata"] = new JsonObject(), ["status"] = code < 300 ? "Success" : "Failure",
            ["message"] = message, ["reason"] = reason, ["code"] = code,
        }, statusCode: code);
        bool Authorized(HttpRequest r) => r.Headers.Authorization.ToString() == "Bearer " + credentials.Token;
        var unauthorized = Status(401, "Unauthorized", "Unauthorized");
        // A named Secret in an unknown namespace is reported here as a missing namespace; the real
        // API server reports the Secret itself as not found then, and names the namespace only on
        // create.
        IResult NotFound(string ns, string? name) => name is null || !namespaces.Contains(ns)
            ? Status(404, "NotFound", $"namespaces \"{ns}\" not found")
            : Status(404, "NotFound", $"secrets \"{name}\" not found");
        // A Secret body must name itself as the path does; a TLS Secret carries both tls.crt and tls.key.
        static string? Invalid(JsonObject? body, string ns, string? name)
        {
            // Only the presence of a name is checked here; the real API server also refuses names
            // that are not valid DNS subdomains and data values that are not Base64.
            if (body?["metadata"] is not JsonObject metadata || (string?)metadata["name"] is not { Length: > 0 } bodyName)
                return "metadata.name: Required value";
            if (name is not null && bodyName != name) return "the name of the object does not match the name on the URL";
            if ((string?)metadata["namespace"] is { } bodyNs && bodyNs != ns) return "the namespace of the object does not match the namespace on the request";
            if ((string?)body["type"] == "kubernetes.io/tls" && (body["data"]?["tls.crt"] is null || body["data"]?["tls.key"] is null))
                return "data[tls.crt] and data[tls.key]: Required value";
            return null;
        }

        app.MapGet("/api/v1/namespaces/{ns}", (string ns, HttpRequest r) =>
            !Authorized(r) ? unauthorized
            : namespaces.Contains(ns) ? Results.Json(new { kind = "Namespace", apiVersion = "v1", metadata = new { name = ns }, status = new { phase = "Active" } })
            : NotFound(ns, null));

        app.MapGet("/api/v1/namespaces/{ns}/secrets/{name}", (string ns, string name, HttpRequest r) =>
        {
            if (!Authorized(r)) return unauthorized;
            lock (gate) return stored.TryGetValue(ns + "/" + name, out var s) ? Results.Json(s) : NotFound(ns, name);
        });

        app.MapPost("/api/v1/namespaces/{ns}/secrets", async (string ns, HttpRequest r) =>
        {
            if (!Authorized(r)) return unauthorized;
            var body = await r.ReadFromJsonAsync<JsonObject>();
            if (!namespaces.Contains(ns)) return NotFound(ns, null);
            if (Invalid(body, ns, null) is { } why) return Status(422, "Invalid", why);
            var id = ns + "/" + (string?)body!["metadata"]!["name"];
            lock (gate)
            {
                if (stored.ContainsKey(id)) return Status(409, "AlreadyExists", $"secrets \"{id.Split('/')[1]}\" already exists");
                body["metadata"]!["namespace"] = ns;
                var created = Store(id, body);
                Reconcile(id);
                return Results.Json(created, statusCode: 201);
            }
        });

        app.MapPut("/api/v1/namespaces/{ns}/secrets/{name}", async (string ns, string name, HttpRequest r) =>
        {
            if (!Authorized(r)) return unauthorized;
            var body = await r.ReadFromJsonAsync<JsonObject>();
            if (Invalid(body, ns, name) is { } why) return Status(422, "Invalid", why);
            var id = ns + "/" + name;
            lock (gate)
            {
                if (!stored.TryGetValue(id, out var current)) return NotFound(ns, name);
                if ((string?)body!["metadata"]!["resourceVersion"] is { } rv && rv != (string?)current["metadata"]!["resourceVersion"])
                    return Status(409, "Conflict", $"Operation cannot be fulfilled on secrets \"{name}\": the object has been modified; please apply your changes to the latest version and try again");
                body["metadata"]!["namespace"] = ns;
                body["metadata"]!["uid"] = (string?)current["metadata"]!["uid"];
                body["metadata"]!["creationTimestamp"] = (string?)current["metadata"]!["creationTimestamp"];
                var replaced = Store(id, body);
                Reconcile(id);
                return Results.Json(replaced);
            }
        });

        app.MapDelete("/api/v1/namespaces/{ns}/secrets/{name}", (string ns, string name, HttpRequest r) =>
        {
            if (!Authorized(r)) return unauthorized;
            lock (gate)
            {
                if (!stored.Remove(ns + "/" + name)) return NotFound(ns, name);
                Reconcile(ns + "/" + name);
                // The real API server's delete Status also carries details naming the deleted
                // Secret; this one carries an empty reason and message instead.
                return Status(200, "", "");
            }
        });
    }
}
