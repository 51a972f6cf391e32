/*
 * Picks the enumerator whose target type matches the command's, ignoring case, and asks it for the
 * endpoints at the command's hostname and port. The result's step reports the count, and its
 * payload is the endpoint list as JSON. An unmatched type fails before any enumerator is called.
 */
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent.Handlers;

/// <summary>Lists the endpoints a target serves at one (hostname, port), with the enumerator of its type.</summary>
public sealed class EnumerateTargetEndpointsHandler
{
    private readonly IEnumerable<ITargetEndpointEnumerator> enumerators;

    public EnumerateTargetEndpointsHandler(IEnumerable<ITargetEndpointEnumerator> enumerators) => this.enumerators = enumerators;

    public async Task<AgentCommandResult> HandleAsync(EnumerateTargetEndpointsCommand cmd, CancellationToken ct)
    {
        // When several enumerators declare the same type, the first one in the sequence wins.
        var enumerator = enumerators.FirstOrDefault(e =>
            string.Equals(e.TargetType, cmd.TargetType, StringComparison.OrdinalIgnoreCase));
        if (enumerator is null)
            return AgentCommandResult.Fail("Tipo de destino no soportado para enumerar endpoints: " + cmd.TargetType + ".");
        var endpoints = await enumerator.EnumerateAsync(new TargetEndpointQuery(cmd.Hostname, cmd.Port), ct);
        return AgentCommandResult.Ok(new AgentStepResult("EnumerateEndpoints", true, $"{endpoints.Count} endpoint(s)")) with
        {
            PayloadJson = JsonSerializer.Serialize(endpoints),
        };
    }
}
