using System.Collections.Generic;
using System.Security.Cryptography;
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Commands
{
    // Repackage the controller-supplied signed export package for a new profile.
    public sealed record ReprofilePackageCommand(
        TargetBinding Binding,
        PackagingProfile Profile,
        byte[] SourcePkcs12,
        string? SourcePassword,
        int PackageLifetimeYears,
        IReadOnlyList<CertificatePackageExportOperation> Operations,
        string? ControllerSignerCertificatePem = null,
        byte[]? ControllerKeyEnvelopeWrapperKeyMaterial = null,
        PackageKeyEnvelopeProtection? KeyEnvelopeProtection = null) : AgentCommand;
}
