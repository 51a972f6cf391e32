using System.Text.Json;
using Agent.Installers.DigitalOcean;

namespace Agent.Installers.Tests;

/// <summary>The DigitalOcean installer and its API client, pointed by ApiBaseUrl at the appliance stand-in.</summary>
[Collection(ApplianceFixture.Collection)]
public sealed class DigitalOceanInstallerTests(ApplianceFixture appliance)
{
    private readonly FakeVault vault = new();

    private DigitalOceanTargetInstaller Sut()
    {
        foreach (var (site, token) in new[] { ("web", ApplianceFixture.Token), ("bad", "wrong") })
            vault.With("digitalocean-conn:" + site, JsonSerializer.Serialize(new DigitalOceanConnection(token, null, appliance.HttpUrl)));
        return new(new DigitalOceanClient(), vault);
    }

    [Fact]
    public Task TestConnListsCertificatesAndAWrongTokenIsRefused() => ApplianceFixture.AssertAcceptedThenRefusedAsync(Sut(), "401");

    /// <summary>The upload is what the site serves; the rollback puts the former certificate's ID back on record.</summary>
    [Fact]
    public async Task DeployedCertificateIsServedAndRollbackRestoresTheRecordedId()
    {
        var sut = Sut();
        var site = appliance.Site("DigitalOcean", "DigitalOcean");
        await sut.InstallAsync(site, TestCertificate.Create(vault).Material, default);
        var former = vault.StateValue;
        var cert = TestCertificate.Create(vault);
        var backup = await sut.BackupAsync(site, default);
        await sut.InstallAsync(site, cert.Material, default);
        Assert.True((await sut.VerifyAsync(site, new("", cert.Sha256), default)).Success);
        await sut.RollbackAsync(site, backup, default);
        Assert.Equal(former, vault.StateValue);
    }
}
