using System.Text.Json;
using Agent.Hypervisors;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Handlers;

/// <summary>
/// Lists a hypervisor's VMs with the client for its type code, using the connection stored in the
/// vault under <c>hypervisor-conn:{ConnectionName}</c>.
/// </summary>
public sealed class EnumerateVmsHandler
{
    private readonly IEnumerable<IHypervisorClient> clients;
    private readonly ISecretStore vault;

    public EnumerateVmsHandler(IEnumerable<IHypervisorClient> clients, ISecretStore vault)
    {
        this.clients = clients;
        this.vault = vault;
    }

    public async Task<AgentCommandResult> HandleAsync(EnumerateVmsCommand cmd, CancellationToken ct)
    {
        var client = clients.FirstOrDefault(c =>
            string.Equals(c.TypeCode, cmd.TypeCode, StringComparison.OrdinalIgnoreCase));
        if (client is null)
            return AgentCommandResult.Fail("Hypervisor no soportado por este agente: " + cmd.TypeCode);

        HypervisorConnectionInfo conn;
        // The store accepted this credential only as a JSON object with Host, Username and Password.
        try
        {
            conn = JsonSerializer.Deserialize<HypervisorConnectionInfo>(
                await vault.ResolveAsync("hypervisor-conn:" + cmd.ConnectionName, ct))!;
        }
        catch (KeyNotFoundException)
        {
            return AgentCommandResult.Fail("No hay conexión guardada para el hypervisor " + cmd.ConnectionName + ".");
        }

        IReadOnlyList<DiscoveredVmInfo> vms;
        try
        {
            vms = await client.EnumerateAsync(conn, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The clients' messages say what failed (e.g. Hyper-V needs a Windows agent) and carry
            // no credentials.
            return AgentCommandResult.Fail(ex.Message, new AgentStepResult("EnumerateVms", false, ex.GetType().Name));
        }
        return AgentCommandResult.Ok(new AgentStepResult("EnumerateVms", true, $"{vms.Count} VM(s)")) with
        {
            PayloadJson = JsonSerializer.Serialize(vms),
        };
    }
}
