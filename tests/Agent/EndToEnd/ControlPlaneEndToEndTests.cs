/*
 * Runs the built clm-agent end to end against ControlPlane.StandIn. The AgentService fixture
 * starts the control plane, enrolls, runs health-check, starts a TLS site with an older
 * certificate through AgentJobs, and then starts the agent service, waiting until the control
 * plane's record marks it connected. Tests send commands over HTTPS and read back the results and
 * the enrolled records. Each test class gets its own fixture, with its own processes and temporary
 * folder, so the tests within a class share the agent, its vault and the packages folder.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Installers.Tests;
using ControlPlane.Core.Security;

namespace Agent.Tests;

/// <summary>
/// The built clm-agent against the control-plane stand-in, both as child processes on free loopback ports, started
/// the README's way: the stand-in (with a packages folder), enroll, health-check, a Generic site served by
/// stubs/generic-tls-site with an older certificate, then the service with stubs/ first on its PATH. One per test class.
/// </summary>
public sealed class AgentService : IAsyncLifetime
{
    /// <summary>
    /// Climbs four folders from the test binaries to reach stubs; both the generic-tls-site script
    /// and the PATH prefix for the service come from this path.
    /// </summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

    public ChildProcesses Children { get; } = new();
    /// <summary>
    /// The timeout equals ChildProcesses.Bound, so a hung request fails after the same bound that
    /// process waits use.
    /// </summary>
    public HttpClient Http { get; } = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    }) { Timeout = ChildProcesses.Bound };
    public Guid AgentId { get; private set; }
    /// <summary>The stand-in's plain-HTTP /packages/, served from <see cref="PackagesFolder"/>.</summary>
    public Uri Packages { get; private set; } = null!;
    public string PackagesFolder => Path.Combine(Children.Root, "packages");
    public string SiteFolder => Path.Combine(Children.Root, "site");
    /// <summary>
    /// Chosen once by FreePort, which releases the port before returning, so the site script can
    /// bind it later.
    /// </summary>
    public int SitePort { get; } = ChildProcesses.FreePort();

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(PackagesFolder);
        // Each prefix includes the scheme, so urls[0] is the host and port of the https listener
        // and urls[1] that of the http one; port 0 lets the server pick, and the printed line
        // gives the choice.
        var urls = await Children.StartAndReadAsync("ControlPlane.StandIn.dll", ["Now listening on: https://", "Now listening on: http://"],
            "--urls", "https://127.0.0.1:0;http://127.0.0.1:0", "--Token", "s3cret", "--Packages", PackagesFolder);
        // The trailing slash makes relative paths such as commands/{id}, enrolled and Hub's agents
        // resolve beneath the root.
        Http.BaseAddress = new Uri($"https://{urls[0]}/");
        Packages = new Uri($"http://{urls[1]}/packages/");
        var config = Path.Combine(Children.Root, "agent.runtime.json");
        // Enroll writes the runtime config and the agent id is read back from it; health-check
        // must then exit 0 and print that id before the service is started.
        AgentId = await Children.EnrollAsync(Hub, config);
        var health = await Children.RunAgentAsync(null, "health-check", "--runtime-config", config);
        Assert.True(health.Code == 0 && health.Output.Contains(AgentId.ToString()), health.Output);

        Directory.CreateDirectory(SiteFolder);
        // openssl writes a self-signed P-256 certificate for CN=old into the site folder, then the
        // script runs with CLM_PHASE=reload and CLM_PORT set to SitePort; the deploy test later
        // expects a different thumbprint to be served there.
        await AgentJobs.ReloadAsync($"cd '{SiteFolder}' && openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes " +
            $"-keyout key.pem -out cert.pem -subj /CN=old -days 30 2>/dev/null && CLM_PHASE=reload CLM_PORT={SitePort} '{Stubs}/generic-tls-site'");
        // Set only now, so only the agent service started next sees stubs first on its PATH;
        // Environment applies to processes started after it changes, and the separator is the
        // POSIX colon.
        Children.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        // With no prefixes, StartAndReadAsync returns once the process starts, so readiness is
        // judged by polling the connected flag instead.
        await Children.StartAndReadAsync("clm-agent.dll", [], "--runtime-config", config);
        await WaitUntilAsync(a => a.GetProperty("connected").GetBoolean(), "The agent service did not connect.");
    }

    public Uri Hub => new(Http.BaseAddress!, "agents");

    /// <summary>Sends one command (its fields as JSON) and answers the verified result, or the stand-in's refusal.</summary>
    public async Task<JsonElement> SendAsync(string type, object fields, bool queue = false)
    {
        var body = JsonSerializer.SerializeToNode(fields)!.AsObject();
        // The type discriminator is placed first in the object, ahead of the command's fields.
        body.Insert(0, "$type", type);
        // queue=true makes the control plane hold the command until the agent pulls it. The body
        // is parsed whatever the HTTP status, so refusals come back as JSON carrying an error
        // property.
        using var response = await Http.PostAsync($"commands/{AgentId}" + (queue ? "?queue=true" : ""),
            new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// payloadJson is a JSON string inside the result, so it is parsed a second time.
    /// </summary>
    public static JsonElement Payload(JsonElement result) => JsonDocument.Parse(result.GetProperty("payloadJson").GetString()!).RootElement;

    /// <summary>The stand-in's record of the agent, as /enrolled lists it.</summary>
    public static async Task<JsonElement> RecordAsync(HttpClient http, Guid agentId) => JsonDocument.Parse(await http.GetStringAsync("enrolled"))
        .RootElement.EnumerateArray().Single(a => a.GetProperty("agentPublicId").GetGuid() == agentId);

    public static async Task WaitUntilAsync(HttpClient http, Guid agentId, Func<JsonElement, bool> check, string failure)
    {
        // Polls the enrolled list every 200 ms. The assertion runs only while check is still
        // false, so it throws once the deadline set by Bound has passed.
        for (var deadline = DateTime.UtcNow + ChildProcesses.Bound; !check(await RecordAsync(http, agentId)); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < deadline, failure);
    }

    public Task<JsonElement> RecordAsync() => RecordAsync(Http, AgentId);

    public Task WaitUntilAsync(Func<JsonElement, bool> check, string failure) => WaitUntilAsync(Http, AgentId, check, failure);

    public async Task DisposeAsync()
    {
        // The site's TLS server runs detached from the script that started it.
        await AgentJobs.ReloadAsync($"kill $(cat '{SiteFolder}/server.pid') 2>/dev/null || true");
        // Kills every child tree and deletes Root, which holds server.pid, so the kill above has
        // to run first.
        Children.Dispose();
        Http.Dispose();
    }
}

public sealed class ControlPlaneEndToEndTests(AgentService agent) : IClassFixture<AgentService>
{
    [Fact]
    public async Task EnrolledServiceAnswersASignedGenerateCsrCommand()
    {
        var result = await agent.SendAsync("generateCsr", new { DnsNames = new[] { "shop.example" }, KeyAlgorithm = "ECDSA-P256" });

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // The CSR comes back as PEM in the payload, and its subject is expected to come from the
        // first DNS name.
        var csr = CertificateRequest.LoadSigningRequestPem(AgentService.Payload(result).GetProperty("csrPem").GetString()!, HashAlgorithmName.SHA256);
        Assert.Equal("CN=shop.example", csr.SubjectName.Name);
    }

    [Fact]
    public async Task WrongTokenIsRefusedAndNothingIsWritten()
    {
        // A config path separate from the fixture's, so the test can show that a refused enroll
        // creates no file.
        var config = Path.Combine(agent.Children.Root, "other.runtime.json");
        var enroll = await agent.Children.EnrollAsync(agent.Hub, "wrong", config);

        Assert.Equal(1, enroll.Code);
        Assert.Contains("ENROLLMENT_TOKEN_INVALID", enroll.Output);
        Assert.False(File.Exists(config));
        // The fixture's own enrollment stays the only record, so the refused enroll added nothing
        // on the control-plane side.
        Assert.Single(JsonDocument.Parse(await agent.Http.GetStringAsync("enrolled")).RootElement.EnumerateArray());
    }

    /// <summary>The stand-in seals the connection for the agent's credential key; the agent opens it into its vault.</summary>
    private Task<JsonElement> StoreSiteAsync(string vaultKey) => agent.SendAsync("storeConn", new
    {
        VaultKey = vaultKey, CredentialType = "Generic",
        Connection = new { Command = Path.Combine(AgentService.Stubs, "generic-tls-site"), Args = Array.Empty<string>(), WorkingDirectory = agent.SiteFolder },
    });

    [Fact]
    public async Task AStoredConnectionReachesTheVaultAndTestConnUsesIt()
    {
        // Stores under the generic-conn: prefix, which is accepted; the same connection under the
        // bare site name is refused with ENVELOPE_VAULT_KEY_INVALID, as the last assertion checks.
        var stored = await StoreSiteAsync("generic-conn:web1");
        var test = await agent.SendAsync("testConn", new { TargetType = "Generic", SiteName = "web1", Hostname = "127.0.0.1", Port = agent.SitePort });
        var refused = await StoreSiteAsync("web1");

        Assert.True(stored.GetProperty("success").GetBoolean(), stored.ToString());
        Assert.True(AgentService.Payload(test).GetProperty("Ok").GetBoolean(), test.ToString());
        Assert.Equal("ENVELOPE_VAULT_KEY_INVALID", refused.GetProperty("error").GetString());
    }

    [Fact]
    public async Task AGenericDeployServesTheNewCertificate()
    {
        // Stores the connection again, because tests in a class have no fixed order and this one
        // must not rely on another having run first.
        await StoreSiteAsync("generic-conn:web1");
        var csr = AgentService.Payload(await agent.SendAsync("generateCsr", new { DnsNames = new[] { "web1.example.test" }, KeyAlgorithm = "ECDSA-P256" }));
        // A throwaway CA key signs the agent's CSR; the agent keeps the private key, which deploy
        // finds again through privateKeyLocationRef.
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = DateTimeOffset.UtcNow;
        using var cert = CertificateRequest.LoadSigningRequestPem(csr.GetProperty("csrPem").GetString()!, HashAlgorithmName.SHA256)
            .Create(new X500DistinguishedName("CN=Test CA"), X509SignatureGenerator.CreateForECDsa(caKey), now.AddDays(-1), now.AddDays(29), [1, 2, 3, 4]);
        // SHA-256 of the DER certificate in upper-case hex, as Convert.ToHexString gives it;
        // deploy's Expected carries it, and the served certificate is compared against it.
        var thumbprint = Convert.ToHexString(SHA256.HashData(cert.RawData));

        var deploy = await agent.SendAsync("deploy", new
        {
            Binding = new { AgentId = agent.AgentId.ToString(), TargetType = "Generic", SiteName = "web1", Hostname = "127.0.0.1", Port = agent.SitePort },
            Material = new { CertificatePem = cert.ExportCertificatePem(), ChainPem = "",
                PrivateKeyLocationRef = csr.GetProperty("privateKeyLocationRef").GetString() },
            Expected = new { cert.SerialNumber, Sha256Thumbprint = thumbprint },
        });

        Assert.True(deploy.GetProperty("success").GetBoolean(), deploy.ToString());
        Assert.Equal(thumbprint, await ServedCertificateProbe.GetServedThumbprintAsync("127.0.0.1", agent.SitePort, default));
    }

    [Fact]
    public async Task ScanEndpointsReportsTheServedThumbprintAndAClosedPortAsFailed()
    {
        // The control plane's own HTTPS port is an open TLS endpoint, and a fresh FreePort is
        // closed once the probe releases it, so the expected reachability is true and then false.
        var open = agent.Http.BaseAddress!.Port;
        var scan = AgentService.Payload(await agent.SendAsync("scanEndpoints",
            new { Endpoints = new[] { new { Host = "127.0.0.1", Port = open }, new { Host = "127.0.0.1", Port = ChildProcesses.FreePort() } } }));

        // Results are compared in order, so each entry must line up with its endpoint in the
        // request.
        Assert.Equal([true, false], scan.EnumerateArray().Select(e => e.GetProperty("Reachable").GetBoolean()));
        Assert.Equal(await ServedCertificateProbe.GetServedThumbprintAsync("127.0.0.1", open, default), scan[0].GetProperty("Sha256Thumbprint").GetString());
    }

    /// <summary>The stand-in answers a queued command only with the result that SubmitQueuedCommandResult brings back.</summary>
    [Fact]
    public async Task AQueuedCommandIsPulledAndItsResultSubmitted()
    {
        var result = await agent.SendAsync("generateCsr", new { DnsNames = new[] { "queued.example" }, KeyAlgorithm = "ECDSA-P256" }, queue: true);

        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        Assert.Contains("CERTIFICATE REQUEST", AgentService.Payload(result).GetProperty("csrPem").GetString());
    }

    [Fact]
    public async Task ASignedPackageIsStagedActivatedAndReportedAndATamperedOneRefused()
    {
        var folder = agent.PackagesFolder;
        // The archive's content does not matter. openssl makes a one-day signer certificate and a
        // detached DER CMS signature over plugin.tar; other.tar gets different bytes but a copy of
        // that signature, so its SHA-256 matches its own bytes while the signature does not.
        await File.WriteAllTextAsync(Path.Combine(folder, "plugin.tar"), "package");
        await AgentJobs.ReloadAsync($"cd '{folder}' && openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -keyout signer.key " +
            "-out signer.pem -subj /CN=signer -days 1 2>/dev/null && openssl cms -sign -binary -md sha256 -outform DER -in plugin.tar " +
            "-signer signer.pem -inkey signer.key -out plugin.tar.p7s && echo tampered > other.tar && cp plugin.tar.p7s other.tar.p7s");
        using var signer = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(folder, "signer.pem")));
        // Sends the archive's real SHA-256, the signer certificate both whole and as its hash, and
        // a PackageUrl under the http /packages/ path that serves PackagesFolder.
        Task<JsonElement> Reprofile(string archive) => agent.SendAsync("reprofilePackage", new
        {
            Package = new
            {
                PluginProfile = "full", Version = "2.0.0", Runtime = "linux-x64",
                Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, archive)))), ArchiveName = archive,
                SigningKeyId = "signer", SigningCertificateSha256 = Convert.ToHexString(SHA256.HashData(signer.RawData)),
                SigningCertificateBase64 = Convert.ToBase64String(signer.RawData), PackageUrl = agent.Packages + archive,
            },
            Activation = new { Script = "echo activated" },
        });

        var staged = await Reprofile("plugin.tar");
        var tampered = await Reprofile("other.tar");

        Assert.True(staged.GetProperty("success").GetBoolean(), staged.ToString());
        Assert.Equal("PACKAGE_SIGNATURE_INVALID", tampered.GetProperty("error").GetString());
        // Activation is reported after staging and not with the command's result, so the test
        // polls the record's activationReports.
        await agent.WaitUntilAsync(a => a.GetProperty("activationReports").EnumerateArray()
            .Any(r => r.GetProperty("outcome").GetString() == AgentReprofileActivationOutcomes.Activated), "No activation was reported.");
    }
}

public sealed class KillSwitchEndToEndTests(AgentService agent) : IClassFixture<AgentService>
{
    [Fact]
    public async Task TunnelShutdownPurgesTheSessionKeysAndHoldsTheAgentOffUntilLifted()
    {
        // Read before the shutdown, so the test can show afterwards that registering again brought
        // a new credential key.
        var key = (await agent.RecordAsync()).GetProperty("credentialKeyId").GetString();
        // The using only disposes the response; its status is not checked.
        using (await agent.Http.PostAsync($"tunnel-shutdown/{agent.AgentId}", null)) { }
        await agent.WaitUntilAsync(a => !a.GetProperty("connected").GetBoolean(), "The agent stayed connected.");
        // Past the agent's 2 s reopen: its registration is refused.
        await Task.Delay(TimeSpan.FromSeconds(5));
        Assert.False((await agent.RecordAsync()).GetProperty("connected").GetBoolean());
        // While the shutdown holds, even a command with an empty endpoint list is refused with
        // AGENT_TUNNEL_DISABLED.
        Assert.Equal("AGENT_TUNNEL_DISABLED", (await agent.SendAsync("scanEndpoints", new { Endpoints = Array.Empty<object>() })).GetProperty("error").GetString());

        using (await agent.Http.DeleteAsync($"tunnel-shutdown/{agent.AgentId}")) { }
        // Deleting the shutdown lifts it; the agent's own retries must then register it again
        // within Bound.
        await agent.WaitUntilAsync(a => a.GetProperty("connected").GetBoolean(), "The agent did not register again.");
        Assert.NotEqual(key, (await agent.RecordAsync()).GetProperty("credentialKeyId").GetString());
        Assert.True((await agent.SendAsync("scanEndpoints", new { Endpoints = Array.Empty<object>() })).GetProperty("success").GetBoolean());
    }
}
