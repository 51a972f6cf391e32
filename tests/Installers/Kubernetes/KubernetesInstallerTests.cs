using System.Text.Json;
using Agent.Installers.Kubernetes;

namespace Agent.Installers.Tests;

/// <summary>The Kubernetes installer and its REST client against the appliance stand-in's secrets API.</summary>
[Collection(ApplianceFixture.Collection)]
public sealed class KubernetesInstallerTests(ApplianceFixture appliance) : IDisposable
{
    private readonly FakeVault vault = new();
    private readonly string sidecars = Directory.CreateTempSubdirectory("k8s-").FullName;

    public void Dispose() => Directory.Delete(sidecars, recursive: true);

    private KubernetesTargetInstaller Sut()
    {
        foreach (var (site, token) in new[] { ("web", ApplianceFixture.Token), ("bad", "wrong") })
            vault.With("kubernetes-conn:" + site, JsonSerializer.Serialize(new KubernetesConnection($"https://{appliance.Host}", "default", "web-tls", token)));
        return new(new KubernetesClient(sidecars), vault);
    }

    [Fact]
    public Task TestConnReadsTheNamespaceAndAWrongTokenIsRefused() => ApplianceFixture.AssertAcceptedThenRefusedAsync(Sut(), "401");

    /// <summary>The Secret is replaced, then restored from the sidecar the backup wrote.</summary>
    [Fact]
    public Task DeployedCertificateIsInTheSecretAndRollbackRestoresTheFormerOne() =>
        ApplianceFixture.DeployThenRollBackAsync(Sut(), new("agent", "Kubernetes", "web", "127.0.0.1", 443), vault);
}
