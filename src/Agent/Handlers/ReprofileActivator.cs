/*
 * Begin asks the policy for a decision and writes the script into the staged package's directory.
 * It then either records a deferral for the pump to resume or launches at once. I/O, access and
 * Win32 failures become an ACTIVATION_LAUNCH_FAILED decision.
 */
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// Arranca la activación ya descargada, o anota el aplazo y deja que el bucle lo retome.
///
/// No asienta nada en el Core: hasta el desenlace no hay nada que asentar.
/// </summary>
public sealed class ReprofileActivator
{
    private ReprofileActivationLauncher _launcher;

    public ReprofileActivator(ReprofileActivationLauncher launcher) => _launcher = launcher;

    public ReprofileActivationDecision Begin(
        ReprofileActivationPlan plan, StagedPackage staged, string runtime, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(staged);

        var decision = ReprofileActivationPolicy.Decide(plan, runtime, nowUtc);
        // An unavailable decision returns before anything touches the staging directory.
        if (decision.Disposition == "ACTIVATION_UNAVAILABLE") return decision;

        var slot = Path.GetDirectoryName(staged.StagedPath)
            ?? throw new InvalidOperationException("El paquete preparado no tiene directorio de staging.");

        try
        {
            _launcher.WriteScript(slot, runtime, plan.Script);
            if (decision.Disposition == "ACTIVATION_DEFERRED")
            {
                ReprofileActivationJournal.WriteDeferral(slot,
                    new ReprofileActivationDeferral(
                        1,
                        staged.PluginProfile, staged.Version, runtime,
                        decision.NotBeforeUtc!.Value));
                return decision;
            }
            // Clearing first stops an older deferral in this slot from making the pump launch the
            // slot again later.
            ReprofileActivationJournal.ClearDeferral(slot);
            _launcher.Launch(slot, runtime, staged.PluginProfile, staged.Version);
            return decision;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or System.ComponentModel.Win32Exception)
        {
            // The script may already be on disk here; the reason is only the exception's type
            // name.
            return new ReprofileActivationDecision(
                "ACTIVATION_LAUNCH_FAILED", decision.NotBeforeUtc, ex.GetType().Name);
        }
    }
}
