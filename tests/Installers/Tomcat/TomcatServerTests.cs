namespace Agent.Installers.Tests;

/// <summary>The Tomcat jobs against the Tomcat that stubs/servers/setup starts on 127.0.0.1:7231; without it they fail.</summary>
public sealed class TomcatServerTests
{
    private const int Port = 7231;
    private const string Restart = AgentJobs.Servers + "/tomcat/restart";

    private static AgentJobs Jobs(string reload) => AgentJobs.OnServers().With("tomcat-conn:shop", new
    {
        KeystorePath = AgentJobs.Servers + "/tomcat/keystore.p12", KeystorePassword = "changeit", ReloadCommand = reload,
    });

    [Fact]
    public async Task TestConnReachesTheEndpoint()
    {
        var result = await Jobs(Restart).TestConnAsync("Tomcat", "shop", Port);

        Assert.True(result.Ok, result.Message);
    }

    [Fact]
    public async Task DeployWritesTheKeystoreAndTheRestartServesIt()
    {
        var (result, thumbprint) = await Jobs(Restart).DeployAsync("Tomcat", "shop", Port, "tomcat.clm.test");

        Assert.True(result.Success, result.Error);
        Assert.Equal(thumbprint, await AgentJobs.ServedAsync(Port));
    }

    /// <summary>A reload command that leaves Tomcat on its old keystore: Verify fails, the keystore is put back.</summary>
    [Fact]
    public async Task FailedVerifyRollsBackAndTheOldCertificateIsServed()
    {
        var old = await AgentJobs.ServedAsync(Port);

        var (result, _) = await Jobs("true").DeployAsync("Tomcat", "shop", Port, "tomcat.clm.test");
        await AgentJobs.ReloadAsync(Restart);

        Assert.True(result is { Success: false, RollbackVerified: true }, result.Error);
        Assert.Equal(old, await AgentJobs.ServedAsync(Port));
    }
}
