using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Agent.Tests;
using Appliances.StandIn;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.Builder;

namespace Agent.Installers.Tests;

/// <summary>
/// The appliance stand-in (stubs/Appliances) in this process, on free loopback ports: a site "web" for each
/// TLS-served family, the Secret default/web-tls and two VMs, all with the credentials below.
/// </summary>
public sealed class ApplianceFixture : IAsyncLifetime
{
    public const string Collection = "appliance stand-in", User = "admin", Password = "adminpw", Token = "tok3n";
    private WebApplication? app;

    public Dictionary<string, int> Ports { get; } = new[] { "F5", "NetScaler", "PaloAlto", "DigitalOcean" }.ToDictionary(f => f, _ => ChildProcesses.FreePort());

    /// <summary>host:port of the HTTPS management API.</summary>
    public string Host { get; private set; } = "";

    /// <summary>The plain-HTTP address of the same API.</summary>
    public string HttpUrl { get; private set; } = "";

    /// <summary>SHA-256 of the management certificate, for ManagementCertThumbprint.</summary>
    public string Pin { get; private set; } = "";

    /// <summary>The management certificate as PEM, the CA a Kubernetes connection trusts.</summary>
    public string CaPem { get; private set; } = "";

    public async Task InitializeAsync()
    {
        app = ApplianceStandIn.Create([
            "--urls", "https://127.0.0.1:0;http://127.0.0.1:0", "--Username", User, "--Password", Password, "--Token", Token,
            "--Logging:LogLevel:Default", "Warning", "--Kubernetes:default/web-tls", "present",
            "--Vms:app01:On", "true", "--Vms:app01:Ip", "127.0.0.1", "--Vms:app01:Os", "Debian 12", "--Vms:db01:On", "false",
            .. Ports.SelectMany(p => new[] { $"--{p.Key}:web", p.Value.ToString() })])!;
        await app.StartAsync();
        Host = new Uri(app.Urls.First(u => u.StartsWith("https:"))).Authority;
        HttpUrl = app.Urls.First(u => u.StartsWith("http:"));
        using var tcp = new TcpClient("127.0.0.1", new Uri("https://" + Host).Port);
        await using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync("localhost");
        var management = (X509Certificate2)tls.RemoteCertificate!;
        (Pin, CaPem) = (TestCertificate.Sha256Of(management), management.ExportCertificatePem());
    }

    public async Task DisposeAsync()
    {
        await app!.StopAsync();
        await app.DisposeAsync();
    }

    public TargetBinding Site(string targetType, string family) => new("agent", targetType, "web", "127.0.0.1", Ports[family]);

    public static Task<string?> ServedAsync(int port) => ServedCertificateProbe.GetServedThumbprintAsync("127.0.0.1", port, default);

    /// <summary>
    /// The connection stored for site "web" passes the installer's test; the one stored for "bad" (a wrong
    /// credential) is refused with the HTTP status the device answers.
    /// </summary>
    public static async Task AssertAcceptedThenRefusedAsync(IConnectionTester tester, string status)
    {
        var good = await tester.TestAsync(new("web", "127.0.0.1", 443), default);
        var bad = await tester.TestAsync(new("bad", "127.0.0.1", 443), default);
        Assert.True(good.Ok, good.Message);
        Assert.False(bad.Ok);
        Assert.Contains(status, bad.Message);
    }

    /// <summary>
    /// The deploy job's steps through the installer: backup, install of a fresh certificate, reload, verify
    /// that it is the one in effect, then rollback and verify that the former one is in effect again.
    /// </summary>
    public static async Task DeployThenRollBackAsync(ITargetInstaller sut, TargetBinding site, FakeVault vault)
    {
        var cert = TestCertificate.Create(vault);
        var backup = await sut.BackupAsync(site, default);
        var before = backup.PreviousThumbprint ?? await ServedAsync(site.Port);
        await sut.InstallAsync(site, cert.Material, default);
        await sut.ReloadAsync(site, default);
        Assert.True((await sut.VerifyAsync(site, new("", cert.Sha256), default)).Success);
        await sut.RollbackAsync(site, backup, default);
        Assert.True((await sut.VerifyAsync(site, new("", before!), default)).Success);
    }
}

[CollectionDefinition(ApplianceFixture.Collection)]
public sealed class ApplianceCollection : ICollectionFixture<ApplianceFixture>;
