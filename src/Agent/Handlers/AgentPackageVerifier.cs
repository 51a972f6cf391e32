/*
 * The checks run in a fixed order, and each failure throws PackageVerificationException with its
 * own code. The order is: the archive hash against the descriptor, the descriptor's certificate
 * against its declared fingerprint, CMS decoding, the signer count, the digest policy, the
 * signature itself, and finally the embedded signer certificate's fingerprint against the same
 * pin. Because the signature check skips chain building, the link to a known signer comes only
 * from that last fingerprint match.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;

namespace Agent.Handlers;

/// <summary>
/// Verificación del paquete re-profile DENTRO del Satellite: SHA-256 declarado y firma CMS
/// detached, con el firmante fijado por huella (sha256 del certificado firmante
/// <c>X509Certificate2.RawData</c>).
/// Los bytes recibidos deben coincidir con el descriptor; si no, se descarta.
/// </summary>
public static class AgentPackageVerifier
{
    public static void Verify(ReprofilePackageBytes bytes, ReprofilePackageDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(descriptor);

        // ToHexString produces uppercase hex and the comparison ignores case, so a lowercase
        // 64-character digest in the descriptor also matches.
        var hash = Convert.ToHexString(SHA256.HashData(bytes.Archive));
        if (!string.Equals(hash, descriptor.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new PackageVerificationException("PACKAGE_SHA256_MISMATCH");

        // The descriptor's certificate must hash to its declared fingerprint. Unparsable base64 or
        // certificate data is reported through LoadCertificate with the same PINNED_MISMATCH code.
        using var pinned = LoadCertificate(descriptor.SigningCertificateBase64);
        var pinnedSha = Convert.ToHexString(SHA256.HashData(pinned.RawData));
        if (!string.Equals(pinnedSha, descriptor.SigningCertificateSha256,
                StringComparison.OrdinalIgnoreCase))
            throw new PackageVerificationException("PACKAGE_SIGNER_PINNED_MISMATCH");

        // With detached: true, the archive bytes supply the signed content and bytes.Signature
        // carries only the signature.
        var cms = new SignedCms(new ContentInfo(bytes.Archive), detached: true);
        try
        {
            cms.Decode(bytes.Signature);
        }
        catch (CryptographicException)
        {
            throw new PackageVerificationException("PACKAGE_SIGNATURE_MALFORMED");
        }

        // Exactly one signer is required, so the later checks only need to look at SignerInfos[0].
        if (cms.SignerInfos.Count != 1)
            throw new PackageVerificationException("PACKAGE_SIGNER_COUNT");

        var digest = cms.SignerInfos[0].DigestAlgorithm;
        // A missing digest OID reaches IsAccepted as null, and the detail text then names it
        // "unknown (unknown)".
        if (!AgentPackageSignatureDigestPolicy.IsAccepted(digest?.Value))
            throw new PackageVerificationException("PACKAGE_SIGNATURE_WEAK_DIGEST",
                DescribeWeakDigest(digest));

        try
        {
            // checkSignature(verifySignatureOnly: true): valida el hash del contenido + la firma
            // sin validar la cadena del certificado.
            cms.CheckSignature(verifySignatureOnly: true);
        }
        catch (CryptographicException)
        {
            throw new PackageVerificationException("PACKAGE_SIGNATURE_INVALID");
        }

        var signer = cms.SignerInfos[0].Certificate;
        if (signer is null)
            throw new PackageVerificationException("PACKAGE_SIGNER_MISSING");
        // This fingerprint match is what ties a valid signature to the pinned signer. A correctly
        // signed package from any other certificate fails here with PACKAGE_SIGNER_UNTRUSTED.
        var signerSha = Convert.ToHexString(SHA256.HashData(signer.RawData));
        if (!string.Equals(signerSha, descriptor.SigningCertificateSha256,
                StringComparison.OrdinalIgnoreCase))
            throw new PackageVerificationException("PACKAGE_SIGNER_UNTRUSTED");
    }

    private static string DescribeWeakDigest(Oid? digest)
    {
        var name = string.IsNullOrWhiteSpace(digest?.FriendlyName) ? "unknown" : digest!.FriendlyName;
        var value = string.IsNullOrWhiteSpace(digest?.Value) ? "unknown" : digest!.Value;

        return $"Agent package signature uses a weak digest: {name} ({value}). " +
               "Only SHA-256, SHA-384 and SHA-512 are accepted. Re-sign the agent package with a strong digest.";
    }

    private static X509Certificate2 LoadCertificate(string base64)
    {
        try
        {
            return new X509Certificate2(Convert.FromBase64String(base64));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new PackageVerificationException("PACKAGE_SIGNER_PINNED_MISMATCH");
        }
    }
}
