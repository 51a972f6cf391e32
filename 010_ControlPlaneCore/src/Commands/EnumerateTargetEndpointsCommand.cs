namespace ControlPlane.Core.Commands
{
    /// <summary>
    /// Addresses one target by id, host and port rather than by a TargetBinding.
    /// </summary>
    public sealed record EnumerateTargetEndpointsCommand(
        string TargetId,
        string Host,
        int Port) : AgentCommand;
}
