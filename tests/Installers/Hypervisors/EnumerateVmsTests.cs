/*
 * Runs EnumerateVmsHandler for the VMware and Citrix type codes against the hypervisor appliance,
 * resolving connection JSON from an in-memory ISecretStore. For each type code, a site with the
 * valid password must list the configured VMs, and a site with a wrong password must fail.
 */
using System.Text.Json;
using Agent.Handlers;
using Agent.Hypervisors;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Tests;

/// <summary>The enumerateVms job with the vSphere and XenServer clients against the appliance stand-in.</summary>
[Collection(ApplianceFixture.Collection)]
public sealed class EnumerateVmsTests(ApplianceFixture appliance)
{
    /// <summary>A vault holding one hypervisor connection per name.</summary>
    private sealed class Vault(Dictionary<string, string> entries) : ISecretStore
    {
        /// <summary>
        /// Looks up the exact secret reference. An unknown reference throws KeyNotFoundException at
        /// the call itself rather than returning a faulted task, and storing is not supported.
        /// </summary>
        public Task<string> ResolveAsync(string secretRef, CancellationToken ct) =>
            entries.TryGetValue(secretRef, out var v) ? Task.FromResult(v) : throw new KeyNotFoundException(secretRef);
        public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct) => throw new NotSupportedException();
        public Task PutNamedAsync(string name, string value, CancellationToken ct) => throw new NotSupportedException();
    }

    [Theory]
    [InlineData("VMware", "POWERED_ON", "POWERED_OFF")]
    [InlineData("Citrix", "Running", "Halted")]
    public async Task ListsTheConfiguredVmsAndAWrongPasswordIsRefused(string typeCode, string on, string off)
    {
        // Two entries, hypervisor-conn:lab with the appliance password and hypervisor-conn:bad
        // with "wrong". Both serialize HypervisorConnectionInfo for the same host and pin, so only
        // the password differs.
        var vault = new Vault(new[] { ("lab", ApplianceFixture.Password), ("bad", "wrong") }.ToDictionary(c => "hypervisor-conn:" + c.Item1,
            c => JsonSerializer.Serialize(new HypervisorConnectionInfo(appliance.Host, ApplianceFixture.User, c.Item2, appliance.Pin))));
        var handler = new EnumerateVmsHandler([new VmwareVsphereClient(), new CitrixXenClient()], vault);

        var listed = await handler.HandleAsync(new EnumerateVmsCommand(typeCode, "lab"), default);
        var refused = await handler.HandleAsync(new EnumerateVmsCommand(typeCode, "bad"), default);

        Assert.True(listed.Success, listed.Error);
        // Record equality compares each VM field in order. db01 is expected with no address and no
        // OS, and the power-state strings come from the inline data for each type.
        Assert.Equal([new("app01", "127.0.0.1", on, "Debian 12"), new("db01", null!, off, null!)],
            JsonSerializer.Deserialize<DiscoveredVmInfo[]>(listed.PayloadJson!)!);
        Assert.False(refused.Success);
    }
}
