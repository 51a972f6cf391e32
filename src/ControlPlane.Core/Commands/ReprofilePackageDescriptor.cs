namespace ControlPlane.Core.Commands;

/// <summary>
/// A signed agent package for another plugin profile: what it is, where it is fetched from
/// (PackageUrl; its CMS signature at PackageUrl + ".p7s") and the signer it must verify against.
/// </summary>
public sealed record ReprofilePackageDescriptor(
    string PluginProfile,
    string Version,
    string Runtime,
    string Sha256,
    string ArchiveName,
    string SigningKeyId,
    string SigningCertificateSha256,
    string SigningCertificateBase64,
    string PackageUrl);

/// <summary>How the staged package is activated: the script to run, not before the given time.</summary>
public sealed record ReprofileActivationPlan(string? Script, DateTime? NotBeforeUtc);
