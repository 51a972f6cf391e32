/*
 * Lists the outcome strings a reprofile activation may report and defines the record that carries
 * one.
 */
namespace ControlPlane.Core.Security;

public static class AgentReprofileActivationOutcomes
{
    public const string Activated = "ACTIVATED";
    public const string RolledBack = "ROLLED_BACK";
    public const string RollbackFailed = "ROLLBACK_FAILED";
    public const string FailedBeforeSwap = "FAILED_BEFORE_SWAP";
    public const string Unknown = "UNKNOWN";

    /// <summary>
    /// Matching is exact and case-sensitive, so null, lowercase forms and any other string return
    /// false.
    /// </summary>
    public static bool IsKnown(string? outcome) =>
        outcome is Activated or RolledBack or RollbackFailed
            or FailedBeforeSwap or Unknown;
}

public sealed record AgentReprofileActivationReport(
    string PluginProfile, string Version, string Outcome,
    int ExitCode, string StartedAtUtc, string FinishedAtUtc);
