/*
 * Drives the file-reload deploy jobs through AgentJobs against live Apache, Nginx and HAProxy
 * endpoints, then checks what each TLS port actually serves. Jobs builds the per-site connection
 * dictionary and registers it under "<type>-conn:<site>", routing ssh sites through AgentJobs.Ssh.
 * Each test then runs one job, either test connection, deploy or discover, and probes the port
 * with ServedAsync. The rollback and host-key tests read the served thumbprint at their own start
 * rather than assuming a fixed certificate, so they hold whichever theory ran before them.
 */
namespace Agent.Installers.Tests;

/// <summary>
/// The FileReload jobs against the real Apache, Nginx and HAProxy that stubs/servers/setup starts on loopback
/// (Local and, through its sshd, Ssh mode); without them these tests fail.
/// </summary>
public sealed class FileReloadServerTests
{
    /// <summary>
    /// Root directory from AgentJobs.Servers; every config, PEM and pid path below is built under
    /// it.
    /// </summary>
    private const string D = AgentJobs.Servers;

    /// <summary>Type, site, TLS port and the name the site serves.</summary>
    public static TheoryData<string, string, int, string> Targets => new()
    {
        { "Apache", "canonical", 7201, "apache.clm.test" },
        { "Apache", "explicit", 7202, "apache-explicit.clm.test" },
        { "Apache", "ssh", 7203, "apache-ssh.clm.test" },
        { "Nginx", "local", 7211, "nginx.clm.test" },
        { "Nginx", "ssh", 7212, "nginx-ssh.clm.test" },
        { "HAProxy", "bundle", 7221, "haproxy.clm.test" },
    };

    [Theory, MemberData(nameof(Targets))]
    public async Task TestConnReachesTheEndpoint(string type, string site, int port, string name)
    {
        var result = await Jobs(type, site, name).TestConnAsync(type, site, port);

        Assert.True(result.Ok, result.Message);
    }

    [Theory, MemberData(nameof(Targets))]
    public async Task DeployServesTheNewCertificate(string type, string site, int port, string name)
    {
        var (result, thumbprint) = await Jobs(type, site, name).DeployAsync(type, site, port, name);

        Assert.True(result.Success, Describe(result));
        // Intersect keeps the order of the first sequence and drops any step outside the list, so
        // this checks that these five steps ran in exactly this order while ignoring other steps
        // the job reports.
        Assert.Equal(["Backup", "CheckpointVerify", "Install", "Reload", "Verify"],
            result.Steps.Select(s => s.StepName).Intersect(["Backup", "CheckpointVerify", "Install", "Reload", "Verify"]));
        // The thumbprint DeployAsync returns must match what the live port now presents, which
        // proves the reload took effect.
        Assert.Equal(thumbprint, await AgentJobs.ServedAsync(port));
    }

    /// <summary>A reload command that leaves the server on its old files: Verify fails, the files are put back.</summary>
    [Theory, MemberData(nameof(Targets))]
    public async Task FailedVerifyRollsBackAndTheOldCertificateIsServed(string type, string site, int port, string name)
    {
        // Captured before the deploy so the final comparison holds whatever certificate an earlier
        // theory left in place.
        var old = await AgentJobs.ServedAsync(port);

        // The command "true" exits successfully without touching the server, so the server keeps
        // serving its old certificate and Verify fails.
        var (result, _) = await Jobs(type, site, name, reload: "true").DeployAsync(type, site, port, name);
        // After the job's rollback has restored the files, a real reload makes the server read
        // them. The port serves the old certificate again only if the files were put back
        // correctly.
        await AgentJobs.ReloadAsync(Reload(type));

        Assert.False(result.Success);
        // Success is expected to be false here, so RollbackVerified is what shows the job proved
        // its own restore.
        Assert.True(result.RollbackVerified, Describe(result));
        Assert.Equal(old, await AgentJobs.ServedAsync(port));
    }

    /// <summary>The SSH session opens only to the pinned host key: another pin stops the deploy at its backup.</summary>
    [Fact]
    public async Task AWrongHostKeyPinStopsTheSshDeployBeforeAnyChange()
    {
        var jobs = AgentJobs.OnServers();
        var connection = AgentJobs.Ssh(new() { ["ReloadCommand"] = Reload("Apache") });
        // Replaces the pin with a well-formed SHA256 value made of 32 Base64-encoded bytes, so the
        // session gets as far as comparing host keys. The expected Backup detail names
        // SshHostKeyMismatchException.
        connection["SshHostKeyFingerprint"] = "SHA256:" + Convert.ToBase64String(new byte[32]);
        var old = await AgentJobs.ServedAsync(7203);

        var (result, _) = await jobs.With("apache-conn:ssh", connection).DeployAsync("Apache", "ssh", 7203, "apache-ssh.clm.test");

        // Single requires exactly one Backup step. Its failure detail shows the deploy stopped at
        // the first step, and the unchanged served certificate below confirms nothing was
        // installed.
        Assert.Equal("failure=SshHostKeyMismatchException", result.Steps.Single(s => s.StepName == "Backup").Detail);
        Assert.Equal(old, await AgentJobs.ServedAsync(7203));
    }

    [Theory, InlineData("Apache", "canonical", "Apache/2.4."), InlineData("Nginx", "ssh", "nginx/")]
    public async Task DiscoverListsTheVirtualHostsAndPorts(string type, string site, string version)
    {
        var report = await Jobs(type, site, "").DiscoverAsync(type, site);

        Assert.StartsWith(version, report.ProductVersion);
        var hosts = report.VirtualHosts.Select(v => $"{v.Name}:{v.Port}").ToList();
        // Assert.Equal compares the lists element by element, so discovery must report the hosts
        // in this order.
        Assert.Equal(type == "Apache"
            ? ["apache.clm.test:7201", "apache-explicit.clm.test:7202", "apache-ssh.clm.test:7203"]
            : ["nginx.clm.test:7211", "nginx-ssh.clm.test:7212"], hosts);
        Assert.Equal(type == "Apache" ? [] : ["www.nginx-ssh.clm.test"], report.VirtualHosts[^1].Aliases);
    }

    /// <summary>
    /// HAProxy, the default arm, starts a new daemon on the same config and passes the pid read
    /// from haproxy.pid to -sf so the previous process finishes and hands over.
    /// </summary>
    private static string Reload(string type) => type switch
    {
        "Apache" => "apache2ctl graceful && sleep 2",
        "Nginx" => "nginx -s reload && sleep 1",
        _ => $"haproxy -D -f {D}/haproxy/haproxy.cfg -p {D}/haproxy/haproxy.pid -sf $(cat {D}/haproxy/haproxy.pid)",
    };

    /// <summary>The connection storeConn would hold for the site; canonical Apache sites declare no paths.</summary>
    private static AgentJobs Jobs(string type, string site, string name, string? reload = null)
    {
        // When reload is given it overrides the type's usual command, as the rollback test does
        // with "true".
        var connection = new Dictionary<string, string> { ["ReloadCommand"] = reload ?? Reload(type) };
        if (type == "HAProxy")
        {
            // HAProxy takes certificate and key from one combined PEM, so both paths point to
            // site.pem.
            connection["CertPath"] = connection["KeyPath"] = $"{D}/haproxy/site.pem";
            connection["ConfigTestCommand"] = $"haproxy -c -q -f {D}/haproxy/haproxy.cfg";
        }
        else if (type == "Nginx" || site == "explicit")
        {
            connection["CertPath"] = $"{D}/{type.ToLowerInvariant()}/{name}.pem";
            connection["KeyPath"] = $"{D}/{type.ToLowerInvariant()}/{name}.key";
        }
        // The key follows type-conn:site, for example "nginx-conn:local". For ssh sites the
        // dictionary passes through AgentJobs.Ssh before registration.
        return AgentJobs.OnServers().With($"{type.ToLowerInvariant()}-conn:{site}", site == "ssh" ? AgentJobs.Ssh(connection) : connection);
    }

    /// <summary>
    /// Builds the assertion message: the error, then each step as Name=Success:Detail, joined by
    /// commas.
    /// </summary>
    private static string Describe(ControlPlane.Core.Commands.AgentCommandResult result) =>
        result.Error + " " + string.Join(", ", result.Steps.Select(s => $"{s.StepName}={s.Success}:{s.Detail}"));
}
