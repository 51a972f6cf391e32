/*
 * Exercises IisTargetInstaller's backup, install, verify, rollback and connection test against an
 * in-memory IIS model, plus the enumerateEndpoints handler resolved from the agent's plugin
 * registration. FakeIis keeps a store map from store thumbprint to SHA-256 and a list of https
 * bindings. Installing imports into the store and rewrites a binding's hash, and the served
 * thumbprint is read back through the bindings. Each test gets fresh iis and vault instances, and
 * Sut builds a new installer over them on every access, so state carries across calls within one
 * test.
 */
using System.Text.Json;
using Agent.Handlers;
using Agent.Installers.Iis;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Installers.Tests;

public sealed class IisInstallerTests
{
    /// <summary>
    /// Fake IIS: a machine store (store thumbprint → SHA-256) and https bindings. The served
    /// certificate is that of the binding naming the host, else of the empty-host one.
    /// </summary>
    private sealed class FakeIis : IIisBindingEnumerator
    {
        /// <summary>
        /// Seeded with the old binding's certificate OLD1, whose SHA-256 is OLDSHA; the backup and
        /// rollback expectations depend on this pair.
        /// </summary>
        public Dictionary<string, string> Store { get; } = new() { ["OLD1"] = "OLDSHA" };
        public List<IisHttpsBinding> Bindings { get; } = new() { new("Default", "www.example.com", 443, "OLD1") };

        public string ImportPfx(byte[] pfxBytes, string password)
        {
            var (sha1, sha256) = TestCertificate.Load(pfxBytes, password);
            // Keyed by the store thumbprint as X509 reports it, which is the value the test
            // expects the installer to bind.
            Store[sha1] = sha256;
            return sha1;
        }

        public Task<IReadOnlyList<IisHttpsBinding>> ListHttpsBindingsAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<IisHttpsBinding>>(Bindings.ToList());

        public Task SetBindingCertificateAsync(IisHttpsBinding binding, string? certificateHash, CancellationToken ct)
        {
            // IndexOf finds the binding by record value equality, so the caller must pass a
            // binding exactly as it was listed. The entry is replaced in place with the new hash.
            Bindings[Bindings.IndexOf(binding)] = binding with { CertificateHash = certificateHash };
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps bindings on the port whose host equals the requested one or is empty, puts the
        /// longest host first so an exact match beats the empty-host fallback, and maps its hash to
        /// a SHA-256 through Store. No match, or a null hash, gives null. For example,
        /// api.example.com:443 with only Default bound finds nothing.
        /// </summary>
        public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
            Task.FromResult(Bindings.Where(b => b.Port == port && (b.Host == host || b.Host == ""))
                .OrderByDescending(b => b.Host.Length)
                .Select(b => b.CertificateHash is { } h ? Store[h] : null).FirstOrDefault());
    }

    private static readonly TargetBinding Target = new("agent", "IIS", "Default", "www.example.com", 443);
    private readonly FakeIis iis = new();
    private readonly FakeVault vault = new();
    private IisTargetInstaller Sut => new(iis, vault);

    [Fact]
    public async Task BackupRecordsTheBindingsHashAndTheServedThumbprint()
    {
        var backup = await Sut.BackupAsync(Target, default);
        // The backup id embeds the bound store hash OLD1, and the served SHA-256 OLDSHA is
        // recorded for checking after rollback.
        Assert.Equal(new InstallBackup("iis-binding-v1:OLD1", "OLDSHA"), backup);
    }

    [Fact]
    public async Task InstallBindsTheImportedCertificateAndVerifyFindsItServed()
    {
        var cert = TestCertificate.Create(vault);
        await Sut.InstallAsync(Target, cert.Material, default);
        Assert.Equal(cert.Sha1, iis.Bindings.Single().CertificateHash);
        Assert.True((await Sut.VerifyAsync(Target, new ExpectedCertificate("", cert.Sha256), default)).Success);
    }

    [Fact]
    public async Task RollbackRebindsThePreviousHashAndProvesIt()
    {
        var cert = TestCertificate.Create(vault);
        var backup = await Sut.BackupAsync(Target, default);
        await Sut.InstallAsync(Target, cert.Material, default);
        await Sut.RollbackAsync(Target, backup, default);
        Assert.True(await Sut.IsRollbackStateRestoredAsync(Target, backup, default));
        var verify = await Sut.VerifyAsync(Target, new ExpectedCertificate("", cert.Sha256), default);
        // After rollback the new certificate is no longer served, and Verify reports the restored
        // OLDSHA.
        Assert.Equal((false, "OLDSHA"), (verify.Success, verify.ServedThumbprint));
    }

    [Fact]
    public async Task InstallWithoutAnHttpsBindingForTheHostChangesNothing()
    {
        var cert = TestCertificate.Create(vault);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Sut.InstallAsync(Target with { Port = 8443 }, cert.Material, default));
        // The store still holds only OLD1, so the missing binding is detected before the PFX is
        // imported.
        Assert.Equal(["OLD1"], iis.Store.Keys);
    }

    /// <summary>enumerateEndpoints as the agent joins it: its handler over the registered IIS installer.</summary>
    [Fact]
    public async Task EnumerateEndpointsReportsTheHostBindingAheadOfEmptyHostOnes()
    {
        // An empty-host binding on the same port, which answers for hosts that have no binding of
        // their own.
        iis.Bindings.Add(new("Fallback", "", 443, "OLD1"));
        // Builds the handler as the agent does, with AgentJobs registered as the secret store, so
        // the handler runs over the IIS installer that the plugin registration supplies.
        var handler = new ServiceCollection().AddSelectedAgentPlugins().AddSingleton<IIisBindingEnumerator>(iis)
            .AddSingleton<ISecretStore>(new AgentJobs()).AddSingleton<SecretLeaseBroker>()
            .AddSingleton<EnumerateTargetEndpointsHandler>().BuildServiceProvider().GetRequiredService<EnumerateTargetEndpointsHandler>();
        async Task<EnumeratedTargetEndpoint[]> Enumerate(string host) => JsonSerializer.Deserialize<EnumeratedTargetEndpoint[]>(
            (await handler.HandleAsync(new EnumerateTargetEndpointsCommand("IIS", host, 443), default)).PayloadJson!)!;

        // A host that differs in case and has a trailing dot still selects Default, and the reply
        // echoes the host as requested. Fallback is not listed when the host has its own binding.
        Assert.Equal([new EnumeratedTargetEndpoint("Default", "WWW.example.com.", 443)], await Enumerate("WWW.example.com."));
        // Without a host binding, the empty-host Fallback answers for api.example.com.
        Assert.Equal([new EnumeratedTargetEndpoint("Fallback", "api.example.com", 443)], await Enumerate("api.example.com"));
    }

    [Fact]
    public async Task ConnectionTestNeedsAnHttpsBindingServingTheHost()
    {
        IConnectionTester tester = Sut;
        // A null site is accepted; the host's binding alone satisfies the check.
        Assert.True((await tester.TestAsync(new ConnectionTestTarget(null, "www.example.com", 443), default)).Ok);
        // Naming the Default site does not help: in this test no binding serves api.example.com on
        // 443, so the check fails.
        Assert.False((await tester.TestAsync(new ConnectionTestTarget("Default", "api.example.com", 443), default)).Ok);
    }
}
