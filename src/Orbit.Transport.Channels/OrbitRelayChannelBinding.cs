using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Orbit.Transport.Channels;

/// <summary>
/// La vinculación al canal TLS, calculada igual por los dos lados.
/// </summary>
public static class OrbitRelayChannelBinding
{
    /// <summary>SHA-256 del certificado del relay (su DER); es también su huella fijada.</summary>
    public static byte[] ForCertificate(X509Certificate2 certificate) =>
        SHA256.HashData(certificate.RawData);

    /// <summary>SHA-256 del nombre bajo el que se alcanza el relay (SNI).</summary>
    public static byte[] ForHostName(string hostName) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(hostName));
}
