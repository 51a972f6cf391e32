using System.Security.Cryptography;
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Commands
{
    /// <summary>
    /// Asks the agent to build a signing request for the bound target, signed with HashForSigning.
    /// </summary>
    public sealed record GenerateCsrCommand(
        TargetBinding Binding,
        CertificateRequestSpec Spec,
        HashAlgorithmName HashForSigning) : AgentCommand;
}
