using System.Text.Json;
using Agent.Installers.PaloAlto;

namespace Agent.Installers.Tests;

/// <summary>The PaloAlto installer and its PAN-OS XML API client against the appliance stand-in.</summary>
[Collection(ApplianceFixture.Collection)]
public sealed class PaloAltoInstallerTests(ApplianceFixture appliance)
{
    private readonly FakeVault vault = new();

    private PaloAltoTargetInstaller Sut()
    {
        foreach (var (site, key) in new[] { ("web", ApplianceFixture.Token), ("bad", "wrong") })
            vault.With("paloalto-conn:" + site, JsonSerializer.Serialize(new PaloAltoConnection(appliance.Host, key, null, "web", appliance.Pin)));
        return new(new PanOsClient(), vault);
    }

    [Fact]
    public Task TestConnRunsAnOpCommandAndAWrongKeyIsRefused() => ApplianceFixture.AssertAcceptedThenRefusedAsync(Sut(), "403");

    /// <summary>The profile is re-pointed and committed both ways; the site serves the running configuration.</summary>
    [Fact]
    public Task DeployedCertificateIsServedAndRollbackRecommitsTheFormerOne() =>
        ApplianceFixture.DeployThenRollBackAsync(Sut(), appliance.Site("PaloAlto", "PaloAlto"), vault);
}
