namespace ControlPlane.Core.Commands
{
    /// <summary>
    /// Outcome of one named step; Detail is always present, even on success.
    /// </summary>
    public sealed record AgentStepResult(
        string StepName,
        bool Success,
        string Detail);
}
