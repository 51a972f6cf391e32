/*
 * Tests NetScalerTargetInstaller with its NITRO client against the fixture appliance, storing
 * connection JSON in FakeVault under netscaler-conn:<site>. Sut registers one site with the
 * fixture password and one with a wrong password. The tests then run a connection check, a deploy
 * with rollback, and a reinstall after rollback.
 */
using System.Text.Json;
using Agent.Installers.NetScaler;

namespace Agent.Installers.Tests;

/// <summary>The NetScaler installer and its NITRO client against the appliance stand-in.</summary>
[Collection(ApplianceFixture.Collection)]
public sealed class NetScalerInstallerTests(ApplianceFixture appliance)
{
    private readonly FakeVault vault = new();

    private NetScalerTargetInstaller Sut()
    {
        foreach (var (site, password) in new[] { ("web", ApplianceFixture.Password), ("bad", "wrong") })
            vault.With("netscaler-conn:" + site, JsonSerializer.Serialize(new NetScalerConnection(appliance.Host, ApplianceFixture.User, password, appliance.Pin)));
        return new(new NetScalerNitroClient(), vault);
    }

    [Fact]
    public Task TestConnLogsInAndAWrongPasswordIsRefused() => ApplianceFixture.AssertAcceptedThenRefusedAsync(Sut(), "401");

    [Fact]
    public Task DeployedCertificateIsServedAndRollbackRelinksTheFormerOne() =>
        ApplianceFixture.DeployThenRollBackAsync(Sut(), appliance.Site("NetScaler", "NetScaler"), vault);

    /// <summary>The same certificate installed again after its rollback finds its files already on the device.</summary>
    [Fact]
    public async Task TheSameCertificateInstallsAgainAfterItsRollback()
    {
        // Sut() re-registers both sites and returns a new installer.
        var (sut, site) = (Sut(), appliance.Site("NetScaler", "NetScaler"));
        var cert = TestCertificate.Create(vault);
        var backup = await sut.BackupAsync(site, default);
        await sut.InstallAsync(site, cert.Material, default);
        await sut.RollbackAsync(site, backup, default);

        // The second install of the same certificate follows its rollback and must succeed
        // although the device already holds its files.
        await sut.InstallAsync(site, cert.Material, default);

        Assert.True((await sut.VerifyAsync(site, new("", cert.Sha256), default)).Success);
        // Rolls back again so the appliance shared by the collection serves the former certificate
        // afterwards.
        await sut.RollbackAsync(site, backup, default);
    }
}
