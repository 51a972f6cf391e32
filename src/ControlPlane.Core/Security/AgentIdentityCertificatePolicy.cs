/*
 * Decides whether an agent's X.509 certificate can serve as its client identity, returning false
 * instead of throwing for malformed ones. IsUsable rejects null, then runs IsUsableCore and maps
 * cryptographic or invalid-operation exceptions to false. The core checks the validity window, key
 * strength, basic constraints, key usage and client-authentication EKU in turn, stopping at the
 * first failure.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControlPlane.Core.Security;

/// <summary>
/// Client-identity certificate shape checks for agents.
/// </summary>
public static class AgentIdentityCertificatePolicy
{
    /// <summary>Client-authentication extended-key-usage OID.</summary>
    public const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";

    /// <summary>Whether the certificate is time-valid with at least RSA-2048/ECDSA-P256, a non-CA basic constraint, a digital-signature key usage and client-authentication EKU.</summary>
    public static bool IsUsable(X509Certificate2 certificate, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        try
        {
            return IsUsableCore(certificate, now);
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static bool IsUsableCore(X509Certificate2 certificate, DateTimeOffset now)
    {
        // Converting to UTC first gives a zero-offset value that compares correctly with now.
        DateTimeOffset notBefore = new(certificate.NotBefore.ToUniversalTime());
        DateTimeOffset notAfter = new(certificate.NotAfter.ToUniversalTime());
        // Allows five minutes of clock skew before NotBefore: with NotBefore at now plus 4 minutes
        // the check passes, at now plus 6 it fails; a certificate whose NotAfter equals now is
        // already rejected.
        if (notBefore > now.AddMinutes(5) || notAfter <= now)
        {
            return false;
        }

        using ECDsa? ecdsa = certificate.GetECDsaPublicKey();
        // A key that is neither ECDSA nor RSA ends up rejected here.
        if (ecdsa is null)
        {
            using RSA? rsa = certificate.GetRSAPublicKey();
            if (rsa is null || rsa.KeySize < 2_048)
            {
                return false;
            }
        }
        else if (ecdsa.KeySize < 256)
        {
            return false;
        }

        X509BasicConstraintsExtension[] basicConstraints = [.. certificate.Extensions.OfType<X509BasicConstraintsExtension>()];
        // Exactly one basic-constraints extension must exist, so a missing or duplicated one fails
        // as well as a CA flag.
        if (basicConstraints.Length != 1 || basicConstraints[0].CertificateAuthority)
        {
            return false;
        }

        X509KeyUsageExtension[] usages = [.. certificate.Extensions.OfType<X509KeyUsageExtension>()];
        if (usages.Length != 1 || !usages[0].KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature))
        {
            return false;
        }

        X509EnhancedKeyUsageExtension[] enhanced = [.. certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()];
        // Client authentication only needs to appear among the EKU purposes; other purposes beside
        // it are accepted.
        return enhanced.Length == 1
            && enhanced[0].EnhancedKeyUsages.Cast<Oid>().Any(oid =>
                string.Equals(oid.Value, ClientAuthenticationOid, StringComparison.Ordinal));
    }
}
