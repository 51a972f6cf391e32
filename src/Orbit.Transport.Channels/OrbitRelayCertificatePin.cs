using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Orbit.Transport.Channels;

/// <summary>
/// Fija el certificado del relay por su SHA-256, de la misma manera en ambos lados: el cliente de
/// router y el cliente de administración.
/// </summary>
public static class OrbitRelayCertificatePin
{
    /// <summary>Valida por huella, o <c>null</c> si no hay huella que comparar.</summary>
    public static RemoteCertificateValidationCallback? Validator(string? tlsPinSha256)
    {
        // An empty or blank pin means no pin, so the socket keeps the platform's default
        // certificate validation.
        if (string.IsNullOrWhiteSpace(tlsPinSha256)) return null;
        // Throws FormatException when the pin is not valid hex; surrounding whitespace is
        // tolerated.
        byte[] expected = Convert.FromHexString(tlsPinSha256.Trim());

        return (_, certificate, _, _) => certificate is not null
            && CryptographicOperations.FixedTimeEquals(
                OrbitRelayChannelBinding.ForCertificate(AsCertificate2(certificate)),
                expected);
    }

    /// <summary>
    /// Reuses the instance when it already is an X509Certificate2, so only other certificate types
    /// get wrapped.
    /// </summary>
    private static X509Certificate2 AsCertificate2(X509Certificate certificate) =>
        certificate as X509Certificate2 ?? new X509Certificate2(certificate);
}
