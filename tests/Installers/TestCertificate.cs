using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Tests;

/// <summary>A fresh self-signed certificate, its key in a FakeVault under "key-ref", and its thumbprints.</summary>
internal sealed record TestCertificate(CertificateMaterial Material, string Sha1, string Sha256)
{
    public static TestCertificate Create(FakeVault vault)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=www.example.com", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        vault.With("key-ref", key.ExportPkcs8PrivateKeyPem());
        return new(new CertificateMaterial(cert.ExportCertificatePem(), "", "key-ref"), cert.Thumbprint, Sha256Of(cert));
    }

    /// <summary>The served thumbprint the TLS probe reports: SHA-256 of the DER, uppercase hex.</summary>
    public static string Sha256Of(X509Certificate2 cert) => Convert.ToHexString(SHA256.HashData(cert.RawData));

    /// <summary>Loads an exported PFX the way the real ops do and returns (store thumbprint, SHA-256).</summary>
    public static (string Sha1, string Sha256) Load(byte[] pfx, string password)
    {
        using var cert = X509CertificateLoader.LoadPkcs12(pfx, password);
        return cert.HasPrivateKey ? (cert.Thumbprint, Sha256Of(cert)) : throw new InvalidOperationException("PFX sin llave privada");
    }
}
