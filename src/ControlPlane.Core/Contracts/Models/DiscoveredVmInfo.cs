/*
 * Holds four string fields describing one discovered virtual machine.
 */
namespace ControlPlane.Core.Contracts.Models;

/// <summary>
/// As a positional record, equality compares all four values.
/// </summary>
public sealed record DiscoveredVmInfo(string Name, string IpAddress, string PowerState, string GuestOs);
