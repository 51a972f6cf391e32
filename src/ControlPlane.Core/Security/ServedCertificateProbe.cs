using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControlPlane.Core.Security;
using System;
using System.Threading;
using System.Threading.Tasks;

public static class ServedCertificateProbe {
    /// <summary>
    /// Conecta a <paramref name="host"/>:<paramref name="port"/>, negocia TLS
    /// y devuelve un <see cref="ServedCertificateObservation"/> con la huella
    /// SHA-256 del certificado SERVIDO, la IP remota observada y la hora UTC
    /// de la observación. Lanza si el handshake falla.
    /// </summary>
    public static async Task<ServedCertificateObservation> ObserveAsync(string host, int port, CancellationToken ct) {
        // ssl is declared after tcp, so it is disposed first. Because leaveInnerStreamOpen is
        // false, disposing it also closes the network stream.
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);

        EndPoint? remote = tcp.Client.RemoteEndPoint;

        // The callback accepts every certificate so the handshake completes and the served
        // fingerprint can be read. The result is an observation, not a trust decision.
        await using var ssl = new SslStream(
            tcp.GetStream(),
            leaveInnerStreamOpen: false,
            userCertificateValidationCallback: (_, _, _, _) => true
        );

        await ssl.AuthenticateAsClientAsync(
            new SslClientAuthenticationOptions { TargetHost = host },
            ct
        );

        var cert = ssl.RemoteCertificate;
        // The hash covers the same DER bytes that ManagementTlsPinning hashes, so this value can
        // be configured as the pin directly.
        var sha256 = cert is null ? null : Convert.ToHexString(
            SHA256.HashData(cert.GetRawCertData())
        );

        var observedRemoteAddress = Canonical(
            (remote as IPEndPoint)?.Address);

        var observedAt = DateTimeOffset.UtcNow;

        return new ServedCertificateObservation(
            sha256, observedRemoteAddress, observedAt);
    }

    private static string? Canonical(IPAddress? address)
        => address is null ? null
           : address.IsIPv4MappedToIPv6 ? address.MapToIPv4().ToString()
           : address.ToString();

    /// <summary>
    /// Conecta a <paramref name="host"/>:<paramref name="port"/>, negocia TLS
    /// y devuelve la huella SHA-256 del certificado SERVIDO (raw del cert remoto).
    /// Acepta cualquier certificado (sin pin) -- sólo para DESCUBRIR la huella a fijar.
    /// Lanza si el handshake falla.
    /// </summary>
    public static async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) {
        var observation = await ObserveAsync(host, port, ct);
        return observation.Sha256Thumbprint;
    }
}
