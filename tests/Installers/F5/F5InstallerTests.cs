using System.Text.Json;
using Agent.Installers.F5;

namespace Agent.Installers.Tests;

/// <summary>The F5 installer and its iControl REST client against the appliance stand-in.</summary>
[Collection(ApplianceFixture.Collection)]
public sealed class F5InstallerTests(ApplianceFixture appliance)
{
    private readonly FakeVault vault = new();

    private F5TargetInstaller Sut()
    {
        foreach (var (site, password) in new[] { ("web", ApplianceFixture.Password), ("bad", "wrong") })
            vault.With("f5-conn:" + site, JsonSerializer.Serialize(new F5Connection(appliance.Host, ApplianceFixture.User, password, "Common", appliance.Pin)));
        return new(new F5IControlClient(), vault);
    }

    [Fact]
    public Task TestConnLogsInAndAWrongPasswordIsRefused() => ApplianceFixture.AssertAcceptedThenRefusedAsync(Sut(), "401");

    [Fact]
    public Task DeployedCertificateIsServedAndRollbackRelinksTheFormerOne() =>
        ApplianceFixture.DeployThenRollBackAsync(Sut(), appliance.Site("F5-BIGIP", "F5"), vault);
}
