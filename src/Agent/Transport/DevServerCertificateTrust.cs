using System;
using System.Net.Http;
using Microsoft.AspNetCore.Http.Connections.Client;

namespace Agent.Transport;

/// <summary>
/// Development only (<c>--dev-trust-server</c>, <c>DevTrustServerCertificate</c>): lets the hub
/// connection accept the self-signed certificate of a gateway on this machine. Refused for any server
/// that is not loopback, so the flag can never switch off validation against a remote hub.
/// </summary>
public static class DevServerCertificateTrust
{
    public static void ApplyTo(HttpConnectionOptions options, Uri serverUrl, bool trustDevServerCertificate)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(serverUrl);
        if (!trustDevServerCertificate) return;
        if (!serverUrl.IsLoopback)
        {
            throw new InvalidOperationException(
                $"La confianza en el certificado de desarrollo sólo se admite contra un servidor loopback, y {serverUrl.Host} no lo es.");
        }

        // Both transports the client may use: HTTP (negotiate, long polling, SSE) and WebSockets.
        options.HttpMessageHandlerFactory = handler =>
        {
            if (handler is HttpClientHandler http)
            {
                http.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }
            return handler;
        };
        options.WebSocketConfiguration = socket => socket.RemoteCertificateValidationCallback = (_, _, _, _) => true;
    }
}
