/*
 * Scans every endpoint in the command one after another and returns all the outcomes as a JSON
 * payload, in input order.
 */
using System.Text.Json;
using Agent.Discovery;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Handlers;

public sealed class ScanEndpointsHandler
{
    private readonly IEndpointScanner scanner;

    public ScanEndpointsHandler(IEndpointScanner scanner) => this.scanner = scanner;

    public async Task<AgentCommandResult> HandleAsync(ScanEndpointsCommand cmd, CancellationToken ct)
    {
        var results = new List<DiscoveredCertInfo>();
        foreach (var ep in cmd.Endpoints)
        {
            // Any exception from one scan becomes a failed DiscoveredCertInfo carrying its
            // message, and the loop moves on. The command itself always reports Ok with the
            // endpoint count.
            try
            {
                results.Add(await scanner.ScanAsync(ep.Host, ep.Port, ct));
            }
            catch (Exception ex)
            {
                results.Add(new DiscoveredCertInfo(ep.Host, ep.Port, false, ex.Message, null, null, null, null, null, null, null));
            }
        }
        return AgentCommandResult.Ok(new AgentStepResult("Scan", true, $"{results.Count} endpoint(s)")) with
        {
            PayloadJson = JsonSerializer.Serialize(results),
        };
    }
}
