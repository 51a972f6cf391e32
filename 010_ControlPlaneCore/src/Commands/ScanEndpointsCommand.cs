using System.Collections.Generic;
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Commands
{
    // Post-deploy verification scan. The agent dials each endpoint
    // (:443 / :636 / :993, or the modem/VPN-box path), grabs the certificate
    // it presents, and reports fingerprint / SANs / validity back in-band so
    // the controller can check it matches what it just deployed. Runs per
    // agent shard, in the same per-target process as the deploy.
    //
    // AllowedHostSuffixes: the controller-resolved host allowlist for this
    // target (exact hosts and/or ".suffix"). The agent only dials endpoints that
    // match this list, so a target definition alone can't redirect the agent at
    // arbitrary hosts; an empty list scans nothing. Defence-in-depth behind the
    // target-definition boundary check and the CIDR gate — see ADR 0019.
    public sealed record ScanEndpointsCommand(
        TargetBinding Binding,
        TargetProtocolSecret? SshSecret,
        IReadOnlyList<string> AllowedHostSuffixes) : AgentCommand;
}
