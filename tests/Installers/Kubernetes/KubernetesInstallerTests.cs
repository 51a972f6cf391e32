/*
 * Tests KubernetesTargetInstaller and KubernetesClient against the fixture's secrets API, with
 * connections stored as JSON in a FakeVault under kubernetes-conn:<site>. Sut registers a
 * valid-token site and a wrong-token site, then builds the installer over a client that writes
 * backup sidecars into a per-instance temp folder, which Dispose removes. Other tests point
 * connections at servers that fail TLS checks, or write a Secret directly over HTTP and check
 * which fields the client's upsert leaves alone.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Installers.Kubernetes;
using Agent.Tests;
using Appliances.StandIn;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.Tests;

/// <summary>The Kubernetes installer and its REST client against the appliance stand-in's secrets API.</summary>
[Collection(ApplianceFixture.Collection)]
public sealed class KubernetesInstallerTests(ApplianceFixture appliance) : IDisposable
{
    private readonly FakeVault vault = new();
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own sidecar folder.
    /// </summary>
    private readonly string sidecars = Directory.CreateTempSubdirectory("k8s-").FullName;

    public void Dispose() => Directory.Delete(sidecars, recursive: true);

    private KubernetesTargetInstaller Sut()
    {
        // Re-registers both sites on each call: web with the fixture token and bad with "wrong",
        // for the accepted-then-refused check.
        foreach (var (site, token) in new[] { ("web", ApplianceFixture.Token), ("bad", "wrong") })
            vault.With("kubernetes-conn:" + site, JsonSerializer.Serialize(Connection(token)));
        return new(new KubernetesClient(sidecars), vault);
    }

    /// <summary>
    /// By default the connection targets the web-tls Secret in the default namespace and trusts the
    /// fixture's CA PEM.
    /// </summary>
    private KubernetesConnection Connection(string token = ApplianceFixture.Token, string secret = "web-tls") =>
        new($"https://{appliance.Host}", "default", secret, token, appliance.CaPem);

    [Fact]
    public Task TestConnReadsTheNamespaceAndAWrongTokenIsRefused() => ApplianceFixture.AssertAcceptedThenRefusedAsync(Sut(), "401");

    /// <summary>The Secret is replaced, then restored from the sidecar the backup wrote.</summary>
    [Fact]
    public Task DeployedCertificateIsInTheSecretAndRollbackRestoresTheFormerOne() =>
        ApplianceFixture.DeployThenRollBackAsync(Sut(), new("agent", "Kubernetes", "web", "127.0.0.1", 443), vault);

    /// <summary>
    /// The API server must prove itself: without a CA its self-signed certificate is not trusted, and with the CA
    /// of a certificate issued for another host the name does not match.
    /// </summary>
    [Fact]
    public async Task AnApiServerThatDoesNotProveItselfIsRefused()
    {
        var sut = Sut();
        // Create also stores this certificate's private key under key-ref, which the local server
        // reads below.
        var other = TestCertificate.Create(vault);
        var port = ChildProcesses.FreePort();
        using var stop = new CancellationTokenSource();
        Pem.Serve(port, () => Pem.Load(other.Material.CertificatePem, Encoding.UTF8.GetString(vault.Secrets["key-ref"])), stop.Token);
        // The fixture server again, but with no CA, so its self-signed certificate cannot be
        // validated.
        vault.With("kubernetes-conn:noca", JsonSerializer.Serialize(Connection() with { CaCertPem = null }));
        vault.With("kubernetes-conn:otherhost", JsonSerializer.Serialize(Connection() with
            { ApiServerUrl = $"https://127.0.0.1:{port}", CaCertPem = other.Material.CertificatePem }));

        foreach (var site in new[] { "noca", "otherhost" })
        {
            var result = await ((IConnectionTester)sut).TestAsync(new(site, "127.0.0.1", 443), default);
            Assert.False(result.Ok);
            // Both failures must be reported as TLS errors, with SSL in the message.
            Assert.Contains("SSL", result.Message);
        }
    }

    /// <summary>Only tls.crt and tls.key change: the Secret's labels, annotations and other data stay.</summary>
    [Fact]
    public async Task InstallKeepsTheSecretsOtherFields()
    {
        var client = new KubernetesClient(sidecars);
        var cert = TestCertificate.Create(vault);
        // This setup client accepts any server certificate and calls the secrets endpoint
        // directly, separately from the client under test.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            { BaseAddress = new($"https://{appliance.Host}/api/v1/namespaces/default/secrets/") };
        http.DefaultRequestHeaders.Authorization = new("Bearer", ApplianceFixture.Token);
        // A TLS Secret with a label, empty tls.crt and tls.key, and an extra ca.crt entry that the
        // upsert must keep.
        var secret = new JsonObject
        {
            ["metadata"] = new JsonObject { ["name"] = "labelled-tls", ["labels"] = new JsonObject { ["app"] = "web" } },
            ["type"] = "kubernetes.io/tls",
            ["data"] = new JsonObject { ["tls.crt"] = "", ["tls.key"] = "", ["ca.crt"] = "Y2E=" },
        };
        (await http.PostAsJsonAsync("", secret)).EnsureSuccessStatusCode();

        await client.UpsertTlsSecretAsync(Connection(secret: "labelled-tls"), cert.Material.CertificatePem, "key", default);

        var stored = await http.GetFromJsonAsync<JsonObject>("labelled-tls");
        Assert.Equal("web", (string?)stored!["metadata"]!["labels"]!["app"]);
        Assert.Equal("Y2E=", (string?)stored["data"]!["ca.crt"]);
        // Reading back through the client returns the uploaded certificate PEM unchanged.
        Assert.Equal(cert.Material.CertificatePem, await client.GetSecretCertificatePemAsync(Connection(secret: "labelled-tls"), default));
    }
}
