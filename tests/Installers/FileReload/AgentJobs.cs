using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Agent.Handlers;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Installers.Tests;

/// <summary>
/// The agent's testConn, deploy and discoverTarget handlers over the installers as
/// <see cref="AgentPluginRegistration"/> joins them, with the vault in memory.
/// </summary>
internal sealed class AgentJobs : ISecretStore
{
    /// <summary>What stubs/servers/setup makes; every test that needs it fails when it is absent.</summary>
    public const string Servers = "/var/lib/clm-servers";
    private readonly Dictionary<string, string> secrets = new();
    private readonly ServiceProvider services;

    public AgentJobs() => services = new ServiceCollection()
        .AddSingleton<ISecretStore>(this).AddSingleton<SecretLeaseBroker>()
        .AddSingleton<IServedEndpointObserver, TlsServedEndpointObserver>()
        .AddSingleton<DeployCertificateHandler>().AddSingleton<TestTargetConnectionHandler>().AddSingleton<DiscoverTargetHandler>()
        .AddSelectedAgentPlugins().BuildServiceProvider();

    /// <summary>Stores a connection as storeConn leaves it in the vault.</summary>
    public AgentJobs With(string vaultKey, object connection)
    {
        secrets[vaultKey] = JsonSerializer.Serialize(connection);
        return this;
    }

    /// <summary>Jobs against the servers of stubs/servers/setup; throws when that has not run.</summary>
    public static AgentJobs OnServers() => File.Exists($"{Servers}/ssh/host_fingerprint")
        ? new AgentJobs()
        : throw new InvalidOperationException($"{Servers} is missing: run stubs/servers/setup before these tests.");

    /// <summary>The SSH fields of a connection to the setup's sshd as clmdeploy.</summary>
    public static Dictionary<string, string> Ssh(Dictionary<string, string> connection)
    {
        connection["ExecutionMode"] = "Ssh";
        connection["ManagementHost"] = "127.0.0.1";
        connection["ManagementPort"] = "6222";
        connection["SshUsername"] = "clmdeploy";
        connection["SshHostKeyFingerprint"] = File.ReadAllText($"{Servers}/ssh/host_fingerprint").Trim();
        connection["SshPrivateKeyPem"] = File.ReadAllText($"{Servers}/ssh/clmdeploy_ed25519");
        return connection;
    }

    public async Task<ConnectionTestResult> TestConnAsync(string type, string site, int port) =>
        JsonSerializer.Deserialize<ConnectionTestResult>((await services.GetRequiredService<TestTargetConnectionHandler>()
            .HandleAsync(new TestTargetConnectionCommand(type, site, "localhost", port), default)).PayloadJson!)!;

    /// <summary>Deploys a fresh self-signed certificate for <paramref name="name"/>; answers the result and its thumbprint.</summary>
    public async Task<(AgentCommandResult Result, string Thumbprint)> DeployAsync(string type, string site, int port, string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(name);
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        secrets["key-ref"] = key.ExportPkcs8PrivateKeyPem();
        var thumbprint = Convert.ToHexString(SHA256.HashData(cert.RawData));
        var result = await services.GetRequiredService<DeployCertificateHandler>().HandleAsync(new DeployCertificateCommand(
            new TargetBinding("agent", type, site, "localhost", port),
            new CertificateMaterial(cert.ExportCertificatePem(), "", "key-ref"),
            new ExpectedCertificate(cert.SerialNumber, thumbprint)), default);
        return (result, thumbprint);
    }

    public async Task<DiscoveryReport> DiscoverAsync(string type, string site) =>
        JsonSerializer.Deserialize<DiscoveryReport>((await services.GetRequiredService<DiscoverTargetHandler>()
            .HandleAsync(new DiscoverTargetCommand(new TargetBinding("agent", type, site, "localhost", 443)), default)).PayloadJson!)!;

    public static Task<string?> ServedAsync(int port) => ServedCertificateProbe.GetServedThumbprintAsync("localhost", port, default);

    /// <summary>Runs a reload command the way the installers do, failing on a non-zero exit.</summary>
    public static Task ReloadAsync(string command) => new Agent.Installers.FileReload.FileReloadOps().RunReloadAsync(command, default);

    public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct)
    {
        secrets[logicalName] = secretValue;
        return Task.FromResult(logicalName);
    }

    public Task<string> ResolveAsync(string secretRef, CancellationToken ct) =>
        secrets.TryGetValue(secretRef, out var value) ? Task.FromResult(value) : throw new KeyNotFoundException(secretRef);

    public Task PutNamedAsync(string name, string value, CancellationToken ct) => StoreAsync(name, value, ct);
}
