using ControlPlane.Core.Contracts.Models;

namespace Agent.Discovery;

/// <summary>Reads the certificate one TLS endpoint serves; a failed probe comes back as an unreachable result.</summary>
public interface IEndpointScanner
{
    Task<DiscoveredCertInfo> ScanAsync(string host, int port, CancellationToken ct);
}
