using ControlPlane.Core.Security;

namespace Agent.Handlers;

/// <summary>
/// Turns what the activation harness recorded (the script's exit code and its captured output)
/// into an <see cref="AgentReprofileActivationOutcomes"/> value. A failing activation script
/// writes one of these lines so a rollback can be told apart from a failure that touched nothing.
/// </summary>
public static class ReprofileActivationMarkers
{
    public const string RolledBack = "CLM-REPROFILE: ROLLED BACK";
    public const string RollbackFailed = "CLM-REPROFILE: ROLLBACK FAILED";
    public const string FailedBeforeSwap = "CLM-REPROFILE: FAILED BEFORE SWAP";

    /// <summary>
    /// Exit code 0 is an activation. Otherwise the worst marker in the log wins; a failure without
    /// any marker is unknown, since nothing says how far the script got.
    /// </summary>
    public static string Classify(int exitCode, string log)
    {
        if (exitCode == 0) return AgentReprofileActivationOutcomes.Activated;
        if (log.Contains(RollbackFailed, StringComparison.Ordinal)) return AgentReprofileActivationOutcomes.RollbackFailed;
        if (log.Contains(RolledBack, StringComparison.Ordinal)) return AgentReprofileActivationOutcomes.RolledBack;
        if (log.Contains(FailedBeforeSwap, StringComparison.Ordinal)) return AgentReprofileActivationOutcomes.FailedBeforeSwap;
        return AgentReprofileActivationOutcomes.Unknown;
    }
}
