/*
 * Computes a certificate job's next state. On success the job moves Pending → ValidatingDomain →
 * Issuing → Deploying → Verifying → Committed. On failure it goes to RolledBack from Deploying or
 * Verifying, and to Failed from any other non-terminal state. Next throws for Committed, Failed
 * and RolledBack.
 */
namespace ControlPlane.Core.Domain;

/// <summary>
/// Pure state machine for the certificate lifecycle.
/// </summary>
public static class IssuanceStateMachine
{
    public static bool IsTerminal(CertificateJobState s) =>
        s is CertificateJobState.Committed or CertificateJobState.Failed or CertificateJobState.RolledBack;

    /// <summary>
    /// These two states are the only ones where a failure yields RolledBack rather than Failed.
    /// </summary>
    private static bool HasBackup(CertificateJobState s) =>
        s is CertificateJobState.Deploying or CertificateJobState.Verifying;

    public static CertificateJobState Next(CertificateJobState current, StepOutcome outcome)
    {
        if (IsTerminal(current)) throw new InvalidOperationException($"State {current} is terminal.");
        // Failure is checked before the success switch, so it applies to every non-terminal state,
        // including ones the switch does not list.
        if (outcome == StepOutcome.Failure)
            return HasBackup(current) ? CertificateJobState.RolledBack : CertificateJobState.Failed;
        return current switch
        {
            CertificateJobState.Pending => CertificateJobState.ValidatingDomain,
            CertificateJobState.ValidatingDomain => CertificateJobState.Issuing,
            CertificateJobState.Issuing => CertificateJobState.Deploying,
            CertificateJobState.Deploying => CertificateJobState.Verifying,
            CertificateJobState.Verifying => CertificateJobState.Committed,
            _ => throw new InvalidOperationException($"No success transition from {current}."),
        };
    }
}
