using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Handlers;

/// <summary>
/// Checks the material before anything on the target is touched: the certificate parses, the
/// leased key belongs to it, it is the certificate the command expects, and it is valid now.
/// </summary>
public static class DeployPreflight
{
    /// <summary>Outcome of a check; <see cref="Detail"/> names the first rule that failed.</summary>
    public sealed record Result(bool Ok, string? Detail)
    {
        public static Result Passed { get; } = new(true, null);

        public static Result Failed(string detail) => new(false, detail);
    }

    public static Result Check(CertificateMaterial material, ExpectedCertificate expected, string? keyPem, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(keyPem)) return Result.Failed("private-key-unavailable");
        X509Certificate2 cert;
        try { cert = X509Certificate2.CreateFromPem(material.CertificatePem); }
        catch (CryptographicException) { return Result.Failed("certificate-unreadable"); }
        using (cert)
        {
            // Pairing throws ArgumentException when the key is not the certificate's, and
            // CryptographicException when the key cannot be read at all.
            try { using var paired = X509Certificate2.CreateFromPem(material.CertificatePem, keyPem); }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            {
                return Result.Failed("private-key-mismatch");
            }
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(cert.RawData)), expected.Sha256Thumbprint,
                    StringComparison.OrdinalIgnoreCase))
                return Result.Failed("thumbprint-mismatch");
            // An empty expected serial means the command did not pin one.
            if (!string.IsNullOrEmpty(expected.SerialNumber) &&
                !string.Equals(cert.SerialNumber, expected.SerialNumber, StringComparison.OrdinalIgnoreCase))
                return Result.Failed("serial-mismatch");
            if (now < cert.NotBefore.ToUniversalTime()) return Result.Failed("certificate-not-yet-valid");
            if (now > cert.NotAfter.ToUniversalTime()) return Result.Failed("certificate-expired");
            return Result.Passed;
        }
    }
}
