/*
 * Chooses a connection tester by target type and returns its ConnectionTestResult as JSON. The
 * command result is Ok even when the test fails or the type is unsupported, so the outcome is
 * carried only in the payload.
 */
using System.Text.Json;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent.Handlers;

public sealed class TestTargetConnectionHandler
{
    private readonly IEnumerable<IConnectionTester> testers;
    private readonly SecretLeaseBroker leases;

    public TestTargetConnectionHandler(IEnumerable<IConnectionTester> testers, SecretLeaseBroker leases)
    {
        this.testers = testers;
        this.leases = leases;
    }

    public async Task<AgentCommandResult> HandleAsync(TestTargetConnectionCommand cmd, CancellationToken ct)
    {
        // Matching ignores case, and if several testers share a TargetType, the first one wins.
        var tester = testers.FirstOrDefault(t =>
            string.Equals(t.TargetType, cmd.TargetType, StringComparison.OrdinalIgnoreCase));
        ConnectionTestResult result;
        // An unsupported type produces a failed result without opening a lease. Otherwise, the
        // lease opened below is disposed when the else block ends, right after TestAsync
        // completes.
        if (tester is null)
        {
            result = new ConnectionTestResult(false,
                "Tipo de destino no soportado para prueba de conexión: " + cmd.TargetType + ".", false);
        }
        else
        {
            // The tester dials only while a credential lease for the target is open.
            using var lease = leases.Open(cmd.TargetType, cmd.SiteName, "test-connection");
            result = await tester.TestAsync(
                new ConnectionTestTarget(cmd.SiteName, cmd.Hostname, cmd.Port), ct);
        }
        return AgentCommandResult.Ok() with { PayloadJson = JsonSerializer.Serialize(result) };
    }
}
