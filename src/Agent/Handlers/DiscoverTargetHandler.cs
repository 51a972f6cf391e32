using System.Text.Json;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent.Handlers;

/// <summary>
/// Reads a target's declared configuration (product version, config paths, virtual hosts) with the
/// discoverer of its type, inside a "discover" lease on the target.
/// </summary>
public sealed class DiscoverTargetHandler
{
    private readonly IEnumerable<ITargetDiscoverer> discoverers;
    private readonly SecretLeaseBroker leases;

    public DiscoverTargetHandler(IEnumerable<ITargetDiscoverer> discoverers, SecretLeaseBroker leases)
    {
        this.discoverers = discoverers;
        this.leases = leases;
    }

    public async Task<AgentCommandResult> HandleAsync(DiscoverTargetCommand cmd, CancellationToken ct)
    {
        var discoverer = discoverers.FirstOrDefault(d =>
            string.Equals(d.TargetType, cmd.Binding.TargetType, StringComparison.OrdinalIgnoreCase));
        if (discoverer is null)
            return AgentCommandResult.Fail("Tipo de destino no soportado para descubrimiento: " + cmd.Binding.TargetType + ".");
        DiscoveryReport report;
        // The discoverer reaches the target's connection only while this lease is open.
        using (leases.Open(cmd.Binding.TargetType, cmd.Binding.SiteName, "discover"))
            report = await discoverer.DiscoverAsync(cmd.Binding, ct);
        return AgentCommandResult.Ok(new AgentStepResult("Discover", true, $"{report.VirtualHosts.Count} virtual host(s)")) with
        {
            PayloadJson = JsonSerializer.Serialize(report),
        };
    }
}
