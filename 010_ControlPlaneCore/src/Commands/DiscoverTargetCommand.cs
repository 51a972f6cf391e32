using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Commands
{
    // Read-only management-interface self-assessment run by the per-target agent.
    //
    // No secret crosses the agent boundary: the agent runs narrowed Ansible
    // playbooks whose target credentials are loaded by the Ansible vaults, so the
    // command carries only the target's binding set. The agent reports HTTPS/LDAPS
    // reachability and negotiated TLS version(s) plus the TLS-terminating
    // services. Everything in it is low-sensitivity and always returned — there is
    // no confidentiality render. It is recorded as a PKI discovery record and
    // folded into the reachability layer. The sidecar owns every finding read off
    // this data (anything unreachable => "could not check", never "verified").
    public sealed record DiscoverTargetCommand(
        TargetBinding Binding) : AgentCommand;
}
