using ControlPlane.Core.Commands;

namespace Agent;

/// <summary>Runs one agent command that has already passed signature and replay checks.</summary>
public interface IAgentCommandHandler
{
    Task<AgentCommandResult> HandleAsync(AgentCommand command, CancellationToken ct);
}
