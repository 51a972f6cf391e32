/*
 * Creates a new RSA or ECDSA key pair and a signed PKCS#10 certificate request for a set of DNS
 * names. It returns the DER-encoded request and the private key as PKCS#8 PEM. The first name
 * becomes the subject CN, and every name goes into the SAN extension.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Agent.Crypto;

public static class KeyMaterialService
{
    public static (byte[] CsrDer, string PrivateKeyPem) GenerateCsr(IReadOnlyList<string> dnsNames, string keyAlgorithm)
    {
        var sanBuilder=new SubjectAlternativeNameBuilder();foreach(var dns in dnsNames)sanBuilder.AddDnsName(dns);
        // An empty list throws here, before any key is generated.
        string subject="CN="+dnsNames[0];
        if(keyAlgorithm is "RSA-2048" or "RSA-3072" or "RSA-4096")
        {
            // For example, "RSA-3072" is sliced to "3072", which becomes the key size in bits.
            using var rsa=RSA.Create(int.Parse(keyAlgorithm["RSA-".Length..]));
            var csr=new CertificateRequest(subject,rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)
            {
                CertificateExtensions={sanBuilder.Build(false)}
            };
            return (csr.CreateSigningRequest(), new string(PemEncoding.Write("PRIVATE KEY",rsa.ExportPkcs8PrivateKey())));
        }
        if(keyAlgorithm is "ECDSA-P256" or "ECDSA-P384")
        {
            // Only P-384 is paired with SHA-384; P-256 signs with SHA-256.
            var(curve,hash)=keyAlgorithm=="ECDSA-P384"
                ?(ECCurve.NamedCurves.nistP384,HashAlgorithmName.SHA384)
                :(ECCurve.NamedCurves.nistP256,HashAlgorithmName.SHA256);
            using var ecdsa=ECDsa.Create(curve);
            var csr=new CertificateRequest(subject,ecdsa,hash){CertificateExtensions={sanBuilder.Build(false)}};
            // The PEM is the only copy of the private key returned; the key object is disposed
            // when the method exits.
            return(csr.CreateSigningRequest(),new string(PemEncoding.Write("PRIVATE KEY",ecdsa.ExportPkcs8PrivateKey())));
        }throw new ArgumentException("Algoritmo de clave no soportado: "+keyAlgorithm);
    }
}
