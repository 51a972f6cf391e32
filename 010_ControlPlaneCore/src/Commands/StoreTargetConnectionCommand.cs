using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Commands
{
    /// <summary>
    /// Carries the connection definition together with its secret for the bound target.
    /// </summary>
    public sealed record StoreTargetConnectionCommand(
        TargetBinding Binding,
        TargetConnection Definition,
        TargetProtocolSecret Secret) : AgentCommand;
}
