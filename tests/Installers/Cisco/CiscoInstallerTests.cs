using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Agent.Installers.Cisco;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Tests;

/// <summary>
/// Cisco-ASA (CLI over SSH) and Cisco-IOS (NETCONF over SSH) jobs through the real clients against the stand-ins
/// that stubs/cisco/setup starts on 127.0.0.1 (sshd on port 22, the devices' TLS on 7443 and 7444).
/// </summary>
public sealed class CiscoInstallerTests
{
    private static readonly string Dir = Environment.GetEnvironmentVariable("CISCO_DIR") ?? "/tmp/clm-cisco";

    /// <summary>The stand-in's host key pin, as `ssh-keygen -lf` prints it; throws when setup has not started it.</summary>
    private static string Pin()
    {
        var pub = Path.Combine(Dir, "host_key.pub");
        try { using var ssh = new TcpClient("127.0.0.1", 22); }
        catch (SocketException) { pub = "absent"; }
        if (!File.Exists(pub))
            throw new InvalidOperationException($"No Cisco stand-in (sshd on 127.0.0.1:22, {Dir}/host_key.pub): run `bash stubs/cisco/setup` as root (needs openssh-server).");
        var blob = Convert.FromBase64String(File.ReadAllText(pub).Split(' ')[1]);
        return "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');
    }

    /// <summary>A well-formed pin that is not the stand-in's.</summary>
    private static string WrongPin() => "SHA256:" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Pin()))).TrimEnd('=');

    private static FakeVault Asa(string pin, string enable = "asa-enable") => new FakeVault().With("cisco-conn:asa1",
        $$"""{"host":"127.0.0.1","username":"clmasa","password":"asa-login","enablePassword":"{{enable}}","hostKeyFingerprint":"{{pin}}"}""");

    private static FakeVault Ios(string pin) => new FakeVault().With("cisco-ios-conn:ios1",
        $$"""{"host":"127.0.0.1","username":"clmios","password":"ios-login","hostKeyFingerprint":"{{pin}}"}""");

    private static Task<ConnectionTestResult> TestConn(IConnectionTester tester, string site) =>
        tester.TestAsync(new ConnectionTestTarget(site, "127.0.0.1", 0), default);

    private static async Task AssertOk(IConnectionTester tester, string site)
    {
        var result = await TestConn(tester, site);
        Assert.True(result.Ok, result.Message);
    }

    [Fact]
    public Task AsaTestConnRunsShowClock() =>
        AssertOk(new CiscoAsaTargetInstaller(new CiscoSshClient(), Asa(Pin())), "asa1");

    [Fact]
    public async Task AsaTestConnRefusesAWrongHostKeyPin()
    {
        var result = await TestConn(new CiscoAsaTargetInstaller(new CiscoSshClient(), Asa(WrongPin())), "asa1");
        Assert.False(result.Ok);
        Assert.Contains("no coincide con la huella fijada", result.Message);
    }

    [Fact]
    public Task IosTestConnExchangesHellos() =>
        AssertOk(new CiscoIosTargetInstaller(new CiscoIosNetconfClient(), Ios(Pin())), "ios1");

    [Fact]
    public async Task IosTestConnRefusesAWrongHostKeyPin()
    {
        var result = await TestConn(new CiscoIosTargetInstaller(new CiscoIosNetconfClient(), Ios(WrongPin())), "ios1");
        Assert.False(result.Ok);
        Assert.Contains("no coincide con la huella fijada", result.Message);
    }

    [Fact]
    public async Task AsaDeployServesTheNewCertificate()
    {
        var vault = Asa(Pin());
        await Deploy(new CiscoAsaTargetInstaller(new CiscoSshClient(), vault), vault, new("agent", "Cisco-ASA", "asa1", "127.0.0.1", 7443));
    }

    /// <summary>A line the device refuses (here, after a wrong enable password, every configuration line) fails the install.</summary>
    [Fact]
    public async Task AsaInstallThatTheDeviceRefusesFails()
    {
        var vault = Asa(Pin(), enable: "wrong");
        var cert = TestCertificate.Create(vault);
        var installer = new CiscoAsaTargetInstaller(new CiscoSshClient(), vault);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            installer.InstallAsync(new("agent", "Cisco-ASA", "asa1", "127.0.0.1", 7443), cert.Material, default));
        Assert.Contains("Invalid input", refused.Message);
    }

    [Fact]
    public async Task IosDeployServesTheNewCertificate()
    {
        var vault = Ios(Pin());
        await Deploy(new CiscoIosTargetInstaller(new CiscoIosNetconfClient(), vault), vault, new("agent", "Cisco-IOS", "ios1", "127.0.0.1", 7444));
    }

    /// <summary>Backup, install and verify as the deploy handler runs them: served before ≠ new, served after = new.</summary>
    private static async Task Deploy(ITargetInstaller installer, FakeVault vault, TargetBinding binding)
    {
        var cert = TestCertificate.Create(vault);
        var backup = await installer.BackupAsync(binding, default);
        Assert.NotEqual(cert.Sha256, backup.PreviousThumbprint);
        await installer.InstallAsync(binding, cert.Material, default);
        var verify = await installer.VerifyAsync(binding, new ExpectedCertificate("", cert.Sha256), default);
        Assert.True(verify.Success, verify.Error);
    }
}
