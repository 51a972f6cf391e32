using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;

namespace Agent.Transport;

/// <summary>
/// Construye la <see cref="HubConnection"/> del agente: certificado de cliente,
/// proxy y, si se pide, reconexión automática con una pauta creciente que acaba en
/// <see cref="SlowestReconnectDelay"/>.
/// </summary>
public static class AgentHubConnectionFactory
{
    /// <summary>
    /// Pausa entre reintentos una vez agotada la pauta inicial; la reconexión no
    /// se abandona nunca.
    /// </summary>
    public static readonly TimeSpan SlowestReconnectDelay = TimeSpan.FromSeconds(60);

    private sealed class ResilientRetryPolicy : IRetryPolicy
    {
        /// <summary>
        /// Delays by previous attempt count: 0, 2, 10 and 30 seconds for the first four tries, then
        /// 60 seconds for every later one.
        /// </summary>
        private static readonly TimeSpan[] Schedule =
        {
            TimeSpan.Zero,
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(30),
        };

        /// <summary>
        /// Never returns null, which is what would make the client stop reconnecting.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
            retryContext.PreviousRetryCount < Schedule.Length
                ? Schedule[retryContext.PreviousRetryCount]
                : SlowestReconnectDelay;
    }

    /// <param name="proxy">
    /// Proxy por el que se alcanza el hub; si es <see langword="null"/>, se deja el
    /// predeterminado del cliente.
    /// </param>
    /// <param name="trustDevServerCertificate">
    /// Solo para la PoC local: no valida el certificado del hub. Sin él, en
    /// desarrollo, el cliente SignalR no confía en el que emite mkcert y la conexión
    /// se cae nada más abrirse el TLS. En producción es siempre <see langword="false"/>.
    /// </param>
    public static HubConnection Create(
        Uri hubUrl,
        X509Certificate2 identity,
        IWebProxy? proxy,
        bool automaticReconnect,
        bool trustDevServerCertificate = false)
    {
        ArgumentNullException.ThrowIfNull(hubUrl);
        ArgumentNullException.ThrowIfNull(identity);

        var builder = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                // The identity certificate is the only client certificate presented, so the hub
                // authenticates the agent by it.
                options.ClientCertificates = new X509CertificateCollection { identity };
                // Leaving a null proxy unset keeps the client's default proxy instead of forcing
                // none.
                if (proxy is not null)
                {
                    options.Proxy = proxy;
                }
                // Applied last, after the certificate and proxy, with the flag deciding whether
                // server validation is relaxed.
                DevServerCertificateTrust.ApplyTo(options, hubUrl, trustDevServerCertificate);
            });

        // Sin reconexión automática, una conexión que cae no se reintenta.
        if (automaticReconnect)
        {
            // The built connection is returned unstarted; the caller starts it.
            builder.WithAutomaticReconnect(new ResilientRetryPolicy());
        }

        return builder.Build();
    }
}
