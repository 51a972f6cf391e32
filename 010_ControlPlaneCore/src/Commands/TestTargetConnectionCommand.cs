using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Commands
{
    // Runs the management connection test inside the per-target agent process:
    // SSH-connects (and sudo-validates), talks TrueNAS JSON-RPC over the key,
    // or logs into ESXi — always with <see cref="TargetBinding"/> narrowing so
    // only that target's identities can be loaded.
    //
    // SecretBase64 / PassphraseBase64 deliver the secret INLINE on the command
    // line rather than via a secret store. They are populated only
    // exceptionally: when running the agent unplugged, where there is no
    // supervisor to provision a secret.
    public sealed record TestTargetConnectionCommand(
        TargetBinding Binding,
        string? SecretBase64,
        string? PassphraseBase64) : AgentCommand;
}
