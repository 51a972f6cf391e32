/*
 * Enrolls the agent. It loads or creates the local identity and sends it to the gateway with the
 * token. It then writes the runtime configuration from the server's receipt and returns the agent
 * id the server assigned. The request type carries the inputs and keeps the token out of its
 * string form.
 */
using System;
using System.Threading;
using Agent.Security;
using ControlPlane.Core.Security;

namespace Agent.Enrollment;

public sealed class AgentEnrollmentRequest(
    Uri gatewayUrl,
    string agentName,
    string token,
    string vaultDirectory,
    string configurationPath,
    bool devTrustServer = false)
{
    public Uri GatewayUrl { get; } = gatewayUrl;
    public string AgentName { get; } = agentName;
    public string Token { get; } = token;
    public string VaultDirectory { get; } = vaultDirectory;
    public string ConfigurationPath { get; } = configurationPath;
    public bool DevTrustServer { get; } = devTrustServer;

    /// <summary>
    /// Only the gateway and the name are printed, and the token is replaced, so logging a request
    /// does not reveal it.
    /// </summary>
    public override string ToString()
        => $"{nameof(AgentEnrollmentRequest)} {{ GatewayUrl = {GatewayUrl}, AgentName = {AgentName}, Token = [REDACTED] }}";
}

public sealed class AgentEnrollmentCoordinator(AgentIdentityStore identityStore, IAgentEnrollmentClient enrollmentClient)
{
    public async System.Threading.Tasks.Task<Guid> EnrollAsync(AgentEnrollmentRequest request, CancellationToken ct)
    {
        // The identity is disposed when the method returns, including when enrollment or the write
        // throws.
        using var identity = await identityStore.GetOrCreateAsync(ct);
        // Primero el enrolamiento; el runtime sólo llega a disco cuando el servidor
        // ya ha aceptado la identidad y entregado el destino de relay.
        var receipt = await enrollmentClient.EnrollAsync(
            request.GatewayUrl,
            request.Token,
            request.AgentName,
            identity,
            request.DevTrustServer,
            ct);
        // The gateway URL the operator supplied is stored as the hub URL, next to the id and the
        // relay target from the receipt.
        await AgentRuntimeConfigurationWriter.WriteAsync(
            request.ConfigurationPath,
            receipt.AgentPublicId,
            request.GatewayUrl,
            request.VaultDirectory,
            request.DevTrustServer,
            receipt.Relay,
            ct);
        return receipt.AgentPublicId;
    }
}
