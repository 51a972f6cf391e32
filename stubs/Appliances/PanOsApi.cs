// Stands in for the XML API (/api/) of a PAN-OS firewall (not to be had here): API-key check, certificate and
// private-key import (the key decrypted with its passphrase), get/set of an ssl-tls-service-profile's
// certificate in the candidate configuration, commit to the running one as a job that finishes after 2 s, and
// the system-info and show-jobs operational commands; each profile's running certificate is
// served on the loopback TLS port it was configured with.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Appliances.StandIn;

public static partial class PanOsApi
{
    /// <summary>One configuration: certificates by name (PEM, key PEM once imported) and profiles "vsys/name" → certificate.</summary>
    private sealed record Configuration(Dictionary<string, (string Cert, string? Key)> Certificates, Dictionary<string, string?> Profiles)
    {
        public Configuration Copy() => new(new(Certificates), new(Profiles));
    }

    [GeneratedRegex(@"^<show><jobs><id>(\d+)</id></jobs></show>$")]
    private static partial Regex JobQuery();

    [GeneratedRegex(@"^/config/devices/entry\[@name='localhost\.localdomain'\]/vsys/entry\[@name='([^']+)'\]/ssl-tls-service-profile/entry\[@name='([^']+)'\]$")]
    private static partial Regex ProfileXpath();

    public static void Map(WebApplication app, StandInCredentials credentials, IConfigurationSection sites, CancellationToken stopping)
    {
        var gate = new object();
        var candidate = new Configuration(new(), new());
        // Commit jobs by id, and whether each has finished.
        var jobs = new Dictionary<int, bool>();
        foreach (var site in sites.GetChildren())
        {
            var (cert, key) = Pem.SelfSigned(site.Key);
            candidate.Certificates[site.Key + "-initial"] = (cert, key);
            candidate.Profiles["vsys1/" + site.Key] = site.Key + "-initial";
        }
        var running = candidate.Copy();
        foreach (var site in sites.GetChildren())
            Pem.Serve(int.Parse(site.Value!), () =>
            {
                lock (gate)
                    return running.Profiles.GetValueOrDefault("vsys1/" + site.Key) is { } name
                           && running.Certificates.TryGetValue(name, out var c) ? Pem.Load(c.Cert, c.Key) : null;
            }, stopping);

        static IResult Xml(string status, XElement? result = null, int http = 200) => Results.Text(
            new XElement("response", new XAttribute("status", status), result).ToString(SaveOptions.DisableFormatting),
            "application/xml", statusCode: http);
        static IResult Error(string message, int http = 200) => Xml("error", new XElement("msg", new XElement("line", message)), http);

        async Task<IResult> Handle(HttpRequest r)
        {
            var q = r.Query;
            if (q["key"] != credentials.Token) return Error("Invalid credential", 403);
            lock (gate)
            {
                switch ((string?)q["type"])
                {
                    case "op" when q["cmd"] == "<show><system><info></info></system></show>":
                        // Real firewalls answer show system info with many more fields, such as
                        // model, serial and sw-version. This stub gives only hostname, and takes
                        // it from the machine it runs on.
                        return Xml("success", new XElement("result", new XElement("system",
                            new XElement("hostname", Environment.MachineName))));
                    case "op" when JobQuery().Match(q["cmd"].ToString()) is { Success: true } j:
                        if (!jobs.TryGetValue(int.Parse(j.Groups[1].Value), out var done)) return Error("Job not found");
                        // A real show jobs reply carries more fields, such as timestamps and
                        // details. Here every job is a Commit, and its status jumps from ACT at 50
                        // progress straight to FIN at 100.
                        return Xml("success", new XElement("result", new XElement("job", new XElement("id", j.Groups[1].Value),
                            new XElement("type", "Commit"), new XElement("status", done ? "FIN" : "ACT"),
                            new XElement("result", done ? "OK" : "PEND"), new XElement("progress", done ? 100 : 50))));
                    case "op":
                        return Error("Invalid command");
                    case "config" when ProfileXpath().Match(q["xpath"].ToString()) is { Success: true } m:
                        var profile = m.Groups[1].Value + "/" + m.Groups[2].Value;
                        // A real get returns the whole profile entry with its protocol settings.
                        // This stub keeps and returns only the certificate name, and set accepts
                        // nothing but a certificate element.
                        if (q["action"] == "get")
                            return candidate.Profiles.TryGetValue(profile, out var current)
                                ? Xml("success", new XElement("result", new XElement("entry", new XAttribute("name", m.Groups[2].Value),
                                    current is null ? null : new XElement("certificate", current))))
                                : Xml("success", new XElement("result"));
                        if (q["action"] != "set") return Error("Unsupported config action");
                        XElement element;
                        try { element = XElement.Parse(q["element"].ToString()); }
                        catch (System.Xml.XmlException) { return Error("Malformed element"); }
                        if (element.Name != "certificate") return Error($"Unsupported element {element.Name}");
                        candidate.Profiles[profile] = element.Value;
                        return Xml("success", new XElement("msg", "command succeeded"));
                    case "config":
                        return Error("Unsupported xpath");
                    case "commit":
                        // Every profile must name a certificate that has its key; then candidate becomes running.
                        foreach (var (profileName, cert) in candidate.Profiles)
                            if (cert is not null && candidate.Certificates.GetValueOrDefault(cert).Key is null)
                                return Error($"Validation error: ssl-tls-service-profile {profileName} -> certificate '{cert}' has no private key or does not exist");
                        // As on the firewall, the commit is a job that takes a while: the candidate becomes running
                        // when the job finishes.
                        var (id, committed) = (jobs.Count + 1, candidate.Copy());
                        // Job ids here count only this stub's commit jobs, starting at 1, whereas
                        // a firewall numbers all of its jobs in one sequence.
                        jobs[id] = false;
                        _ = Task.Delay(TimeSpan.FromSeconds(2), stopping).ContinueWith(_ => { lock (gate) (running, jobs[id]) = (committed, true); },
                            TaskScheduler.Default);
                        return Xml("success", new XElement("result",
                            new XElement("msg", new XElement("line", $"Commit job enqueued with jobid {id}")), new XElement("job", id)));
                }
            }
            if (q["type"] != "import" || !r.HasFormContentType) return Error("Unsupported request type");
            var form = await r.ReadFormAsync();
            var name = q["certificate-name"].ToString();
            if (form.Files["file"] is not { } upload || name.Length == 0 || q["format"] != "pem") return Error("file, certificate-name and format=pem are required");
            var pem = await new StreamReader(upload.OpenReadStream()).ReadToEndAsync();
            lock (gate)
            {
                if (q["category"] == "certificate")
                {
                    if (Pem.Sha256(pem) is null) return Error("The file holds no certificate");
                    candidate.Certificates[name] = (pem, null);
                }
                else if (q["category"] == "private-key")
                {
                    if (!candidate.Certificates.TryGetValue(name, out var c)) return Error($"Certificate {name} does not exist");
                    // As the firewall does, the passphrase decrypts the key; without one the key must be plain.
                    string? key = pem;
                    if (q["passphrase"].ToString() is { Length: > 0 } passphrase)
                    {
                        try
                        {
                            using var paired = X509Certificate2.CreateFromEncryptedPem(c.Cert, pem, passphrase);
                            key = ((AsymmetricAlgorithm?)paired.GetECDsaPrivateKey() ?? paired.GetRSAPrivateKey())?.ExportPkcs8PrivateKeyPem();
                        }
                        catch (Exception ex) when (ex is CryptographicException or ArgumentException) { key = null; }
                        if (key is null) return Error($"Failed to decrypt the private key of {name} with the given passphrase");
                    }
                    if (!Pem.Pairs(c.Cert, key)) return Error($"The private key does not match certificate {name}");
                    candidate.Certificates[name] = (c.Cert, key);
                }
                else return Error("Unsupported import category");
            }
            return Xml("success", new XElement("result", $"Successfully imported {name} into candidate configuration"));
        }
        app.MapGet("/api/", Handle);
        app.MapPost("/api/", Handle);
    }
}
