using System;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Discovery;

public sealed class TlsEndpointScanner : IEndpointScanner
{
    public async Task<DiscoveredCertInfo> ScanAsync(string host, int port, CancellationToken ct)
    {
        // Inventario: se lee el certificado SIN validar la cadena (que un cert expirado o autofirmado también
        // debe aparecer como hallazgo) ni comprobar revocación — solo conexión + handshake. El timeout evita
        // que un puerto que no habla TLS bloquee el barrido indefinidamente; un fallo / timeout no tumba el
        // batch, devuelve un resultado por-host fallido.
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline covers both the TCP connect and the TLS handshake: 10 seconds in total,
            // not 10 seconds each.
            linked.CancelAfter(TimeSpan.FromSeconds(10));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, linked.Token);
            await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
            // TargetHost also goes out as SNI, so a host that serves several certificates returns
            // the one for this name.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, linked.Token);
            var remote = ssl.RemoteCertificate;
            if (remote is null)
            {
                return new DiscoveredCertInfo(host, port, false, "sin certificado servido",
                    null, null, null, null, null, null, null);
            }

            using var cert = new X509Certificate2(remote);
            var san = ReadSans(cert);
            // The fingerprint is SHA-256 over the DER bytes, written as 64 uppercase hex
            // characters.
            var hex = Convert.ToHexString(SHA256.HashData(cert.RawData));
            // NotBefore and NotAfter come back in local time, which is why they are converted to
            // UTC.
            return new DiscoveredCertInfo(
                host, port, true, null,
                cert.Subject, cert.Issuer, san, cert.SerialNumber,
                hex,
                new DateTimeOffset(cert.NotBefore.ToUniversalTime()),
                new DateTimeOffset(cert.NotAfter.ToUniversalTime()));
        }
        catch (Exception ex)
        {
            // Cancellation by the caller also ends up here, returned as a failed result instead of
            // being thrown.
            return new DiscoveredCertInfo(host, port, false, ex.Message, null, null, null, null, null, null, null);
        }
    }

    private static System.Collections.Generic.IReadOnlyList<string> ReadSans(X509Certificate2 cert)
    {
        var ext = cert.Extensions["2.5.29.17"];
        if (ext is null) return Array.Empty<string>();
        var san = ext as X509SubjectAlternativeNameExtension
                  ?? new X509SubjectAlternativeNameExtension(ext.RawData, false);
        return san.EnumerateDnsNames().ToList();
    }
}
