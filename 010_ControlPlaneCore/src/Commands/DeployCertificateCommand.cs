using System.Collections.Generic;
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Commands
{
    /// <summary>
    /// Endpoints may be omitted; null is the default, not an empty list.
    /// </summary>
    public sealed record DeployCertificateCommand(
        TargetBinding Binding,
        CertificateMaterial Material,
        ExpectedCertificate Expected,
        IReadOnlyList<DeployEndpoint>? Endpoints = null)
        : AgentCommand;
}
