using Agent.Installers.Exchange;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Tests;

public sealed class ExchangeInstallerTests
{
    /// <summary>
    /// Fake Exchange shell: a store (thumbprint → SHA-256) and the certificate enabled per service.
    /// The IIS service's certificate is the one served.
    /// </summary>
    private sealed class FakeExchange : IExchangePowerShellOps
    {
        public Dictionary<string, string> Store { get; } = new() { ["OLD1"] = "OLDSHA" };
        public Dictionary<string, string> Enabled { get; } = new() { ["IIS"] = "OLD1", ["SMTP"] = "OLD1", ["POP"] = "OLD1" };

        public Task<string> ImportCertificateAsync(ExchangeConnection conn, byte[] pfxBytes, string password, CancellationToken ct)
        {
            var (sha1, sha256) = TestCertificate.Load(pfxBytes, password);
            Store[sha1] = sha256;
            return Task.FromResult(sha1);
        }

        public Task EnableCertificateAsync(ExchangeConnection conn, string thumbprint, CancellationToken ct)
        {
            foreach (var s in conn.Services) Enabled[s] = Store.ContainsKey(thumbprint) ? thumbprint : throw new KeyNotFoundException(thumbprint);
            return Task.CompletedTask;
        }

        public Task<string?> GetEnabledThumbprintAsync(ExchangeConnection conn, CancellationToken ct) =>
            Task.FromResult(conn.Services.Select(s => Enabled.GetValueOrDefault(s)).Distinct().SingleOrDefault());

        public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
            Task.FromResult<string?>(Store[Enabled["IIS"]]);
    }

    private static readonly TargetBinding Target = new("agent", "Exchange", "mail", "mail.example.com", 443);
    private readonly FakeExchange exchange = new();
    private readonly FakeVault vault = new FakeVault().With("exchange-conn:mail", """{"services":["IIS","SMTP"]}""");
    private ExchangeTargetInstaller Sut => new(exchange, vault);

    [Fact]
    public async Task BackupRecordsTheEnabledThumbprintAndTheServedOne()
    {
        var backup = await Sut.BackupAsync(Target, default);
        Assert.Equal(new InstallBackup("exchange-cert-v1:OLD1", "OLDSHA"), backup);
    }

    [Fact]
    public async Task InstallEnablesTheImportedCertificateOnTheServicesAndVerifyFindsItServed()
    {
        var cert = TestCertificate.Create(vault);
        await Sut.InstallAsync(Target, cert.Material, default);
        Assert.Equal((cert.Sha1, cert.Sha1, "OLD1"), (exchange.Enabled["IIS"], exchange.Enabled["SMTP"], exchange.Enabled["POP"]));
        Assert.True((await Sut.VerifyAsync(Target, new ExpectedCertificate("", cert.Sha256), default)).Success);
    }

    [Fact]
    public async Task RollbackReenablesThePreviousCertificateSoTheNewOneNoLongerVerifies()
    {
        var cert = TestCertificate.Create(vault);
        var backup = await Sut.BackupAsync(Target, default);
        await Sut.InstallAsync(Target, cert.Material, default);
        await Sut.RollbackAsync(Target, backup, default);
        Assert.Equal(("OLD1", "OLD1"), (exchange.Enabled["IIS"], exchange.Enabled["SMTP"]));
        Assert.False((await Sut.VerifyAsync(Target, new ExpectedCertificate("", cert.Sha256), default)).Success);
    }

    [Fact]
    public async Task RollbackWithoutAPreviousCertificateRefusesInsteadOfClaimingARestore()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Sut.RollbackAsync(Target, new InstallBackup("exchange-cert-v1:none", null), default));
    }

    [Fact]
    public async Task ConnectionTestPassesOnlyWithTheVaultEntry()
    {
        IConnectionTester tester = Sut;
        Assert.True((await tester.TestAsync(new ConnectionTestTarget("mail", "mail.example.com", 443), default)).Ok);
        Assert.False((await tester.TestAsync(new ConnectionTestTarget("other", "mail.example.com", 443), default)).Ok);
    }
}
