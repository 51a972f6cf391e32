using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Agent.Transport;

/// <summary>
/// Construye la sesión de transporte del agente según el modo configurado:
/// conexión mTLS directa o túnel a través del relay.
/// </summary>
public static class AgentTransportSessionFactory
{
    /// <summary>
    /// Abre la sesión de transporte del modo configurado. Cualquier modo que no sea
    /// <c>DirectMtls</c> u <c>OrbitRelay</c> con sus opciones se rechaza.
    /// </summary>
    public static Task<IAgentTransportSession> OpenAsync(
        AgentOptions options,
        X509Certificate2 identity,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        // Mode comparison is ordinal and case-sensitive: "directmtls" does not match and falls
        // into the rejection below.
        if (string.Equals(options.Transport.Mode, "DirectMtls", StringComparison.Ordinal))
        {
            // The direct mode needs no relay setup and completes synchronously.
            return Task.FromResult<IAgentTransportSession>(new DirectMtlsTransportSession());
        }

        // An OrbitRelay mode without its relay options is rejected just like an unknown mode.
        if (!string.Equals(options.Transport.Mode, "OrbitRelay", StringComparison.Ordinal) ||
            options.Transport.OrbitRelay is null)
        {
            throw new InvalidOperationException("El transporte configurado para el agente no fue validado.");
        }

        return OpenOrbitRelayAsync(options, identity, loggerFactory, ct);
    }

    private static async Task<IAgentTransportSession> OpenOrbitRelayAsync(
        AgentOptions options, X509Certificate2 identity, ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Non-null here because the check above rejected a missing relay section.
        var relay = options.Transport.OrbitRelay!;

        // El relay no trae certificados: el túnel se firma con la misma identidad
        // mTLS que el hub ya reconoce, así que no hay secreto aparte. Un PFX
        // importado sin clave privada no sirve y hay que decirlo de entrada.
        var signing = identity.GetECDsaPrivateKey()
            ?? throw new InvalidOperationException(
                "La identidad enrolada no tiene clave privada ECDSA. Todo el canal firma con " +
                "ECDSA P-256, la misma primitiva que el resto del producto.");

        // RelayUrl is parsed here, so an invalid URL throws while the episode is opening, before
        // any connection is made.
        var connector = new WebSocketSatelliteRelayConnector(
            new Uri(relay.RelayUrl),
            relay.TlsPinSha256,
            loggerFactory.CreateLogger<WebSocketSatelliteRelayConnector>());

        return await OrbitTunnelSession.StartAsync(options.HubUrl, signing, connector, loggerFactory, ct);
    }
}
