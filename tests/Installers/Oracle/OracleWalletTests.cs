namespace Agent.Installers.Tests;

/// <summary>
/// The Oracle jobs in a temp folder: an auto-login wallet with an older certificate, served by
/// stubs/oracle-listener on a free loopback port, and stubs/orapki first on PATH, as for the agent.
/// </summary>
public sealed class OracleWalletTests : IAsyncLifetime
{
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    private readonly string wallet = Directory.CreateTempSubdirectory("wallet-").FullName;
    private readonly int port = Agent.Tests.ChildProcesses.FreePort();

    /// <summary>Puts a folder holding only a link to stubs/orapki first on this process's PATH, once.</summary>
    static OracleWalletTests()
    {
        var bin = Directory.CreateTempSubdirectory("orapki-").FullName;
        File.CreateSymbolicLink(Path.Combine(bin, "orapki"), Path.Combine(Stubs, "orapki"));
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    private string Listener => $"'{Stubs}/oracle-listener' '{wallet}' {port}";

    public Task InitializeAsync() =>
        AgentJobs.ReloadAsync($"cd '{wallet}' && openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes " +
            "-subj /CN=db.clm.test -days 30 -keyout old.key -out old.pem 2>/dev/null && for f in ewallet.p12 cwallet.sso; " +
            "do openssl pkcs12 -export -in old.pem -inkey old.key -passout pass: -out $f; done && " + Listener);

    public async Task DisposeAsync()
    {
        await AgentJobs.ReloadAsync($"kill $(cat '{wallet}/listener.pid')");
        Directory.Delete(wallet, recursive: true);
    }

    private AgentJobs Jobs(string reload) =>
        new AgentJobs().With("oracle-conn:db1", new { WalletPath = wallet, WalletPasswordRef = "", ReloadCommand = reload });

    [Fact]
    public async Task TestConnReachesTheEndpoint()
    {
        var result = await Jobs(Listener).TestConnAsync("Oracle", "db1", port);

        Assert.True(result.Ok, result.Message);
    }

    [Fact]
    public async Task DeployImportsIntoTheWalletAndTheReloadServesIt()
    {
        var (result, thumbprint) = await Jobs(Listener).DeployAsync("Oracle", "db1", port, "db.clm.test");

        Assert.True(result.Success, result.Error);
        Assert.Equal(thumbprint, await AgentJobs.ServedAsync(port));
    }

    /// <summary>A reload command that leaves the listener on its old wallet: Verify fails, the wallet is put back.</summary>
    [Fact]
    public async Task FailedVerifyRollsBackAndTheOldCertificateIsServed()
    {
        var old = await AgentJobs.ServedAsync(port);

        var (result, _) = await Jobs("true").DeployAsync("Oracle", "db1", port, "db.clm.test");
        await AgentJobs.ReloadAsync(Listener);

        Assert.True(result is { Success: false, RollbackVerified: true }, result.Error);
        Assert.Equal(old, await AgentJobs.ServedAsync(port));
    }
}
