using ControlPlane.Core.Contracts.Models;

namespace Agent.Hypervisors;

/// <summary>Lists the VMs of one hypervisor product; <see cref="TypeCode"/> is the code the command names.</summary>
public interface IHypervisorClient
{
    string TypeCode { get; }
    Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo conn, CancellationToken ct);
}
