using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Orbit.Transport.Channels;
using Orbit.Transport.Protocol;

namespace Agent.Transport;

/// <summary>
/// Joins the satellite to the Orbit relay over a WebSocket: connects (checking the relay's pinned
/// certificate when a pin is given), proves the agent's identity with the relay handshake, and
/// reconnects on the <see cref="RelayReconnectSchedule"/> whenever the connection ends.
/// </summary>
/// <param name="relayUrl">The relay's <c>wss://</c> (or, for a development relay, <c>ws://</c>) URL.</param>
/// <param name="tlsPinSha256">Hex SHA-256 of the relay's certificate, or null for a relay without TLS.</param>
public sealed class WebSocketSatelliteRelayConnector(
    Uri relayUrl, string? tlsPinSha256, ILogger<WebSocketSatelliteRelayConnector> logger)
{
    /// <summary>
    /// The role the agent declares in the relay handshake.
    /// </summary>
    public const string Role = "satellite";

    /// <summary>
    /// Hands each authenticated connection to <paramref name="serve"/> and, when it returns or
    /// anything fails, connects again after the schedule's delay. Ends only by cancellation.
    /// </summary>
    public async Task RunAsync(
        ECDsa identityKey, Func<IRelayChannel, CancellationToken, Task> serve, CancellationToken ct)
    {
        var failures = 0;
        while (true)
        {
            try
            {
                await using var channel = await ConnectAsync(identityKey, ct);
                logger.LogInformation("Unido al relay {Relay}.", relayUrl);
                var since = Stopwatch.GetTimestamp();
                await serve(channel, ct);
                failures = RelayReconnectSchedule.AfterConnection(failures, Stopwatch.GetElapsedTime(since));
                logger.LogWarning("Se cerró la conexión con el relay {Relay}.", relayUrl);
            }
            catch (Exception error) when (!ct.IsCancellationRequested)
            {
                failures++;
                logger.LogWarning(error, "No se pudo mantener la conexión con el relay {Relay}.", relayUrl);
            }
            await Task.Delay(RelayReconnectSchedule.DelayFor(failures), ct);
        }
    }

    /// <summary>
    /// One attempt, connection and handshake, bounded by
    /// <see cref="SatelliteSessionMux.DefaultExchangeTimeout"/>; a refusal throws with the relay's code.
    /// </summary>
    private async Task<IRelayChannel> ConnectAsync(ECDsa identityKey, CancellationToken ct)
    {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attempt.CancelAfter(SatelliteSessionMux.DefaultExchangeTimeout);
        var socket = OrbitRelayClientSocket.Create(tlsPinSha256);
        try
        {
            await socket.ConnectAsync(relayUrl, attempt.Token);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        var channel = new WebSocketRelayChannel(socket, relayUrl.Authority);
        try
        {
            var refusal = await new RelayClientHandshake(identityKey, Role, () => DateTimeOffset.UtcNow)
                .RunAsync(channel, ChannelBinding(), attempt.Token);
            return refusal is null ? channel : throw new OrbitRelayProtocolException(refusal);
        }
        catch
        {
            await channel.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// A relay binds the handshake to its certificate, whose SHA-256 is the pin; a relay without TLS
    /// (no pin) binds it to the host name it is reached by.
    /// </summary>
    private byte[] ChannelBinding() => string.IsNullOrWhiteSpace(tlsPinSha256)
        ? OrbitRelayChannelBinding.ForHostName(relayUrl.IdnHost)
        : Convert.FromHexString(tlsPinSha256.Trim());
}
