using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;
using Orbit.Transport.Channels;

namespace Agent.Transport;

/// <summary>
/// The relay transport: a CONNECT proxy on loopback that the hub connection is given as its proxy.
/// Each CONNECT to the hub becomes one relay session, so the mTLS between agent and hub runs end to
/// end inside the relay. The relay connection is kept by the connector, which reconnects when it
/// drops; while it is down, a CONNECT waits for it up to
/// <see cref="SatelliteSessionMux.DefaultExchangeTimeout"/>.
/// </summary>
public sealed class OrbitTunnelSession : IAgentTransportSession
{
    private readonly string hubAuthority;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stopping = new();
    private readonly ILogger logger;
    private readonly ILogger muxLogger;
    private TaskCompletionSource<SatelliteSessionMux> relay = Fresh();
    private Task relayLoop = Task.CompletedTask;
    private Task acceptLoop = Task.CompletedTask;

    private OrbitTunnelSession(Uri hubUrl, ILoggerFactory loggerFactory)
    {
        hubAuthority = $"{hubUrl.IdnHost}:{hubUrl.Port}";
        logger = loggerFactory.CreateLogger<OrbitTunnelSession>();
        muxLogger = loggerFactory.CreateLogger<SatelliteSessionMux>();
        listener.Start();
        Proxy = new WebProxy(new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}"));
    }

    public IWebProxy? Proxy { get; }

    public AgentTransportDescriptor Descriptor => AgentTransportDescriptor.OrbitRelay;

    /// <summary>
    /// Completes when the relay loop or the proxy stops, which short of disposal is a fault.
    /// </summary>
    public Task Completion { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Starts the proxy and the relay connection, and returns once the relay has accepted the agent;
    /// throws <see cref="TimeoutException"/> when that takes longer than
    /// <see cref="SatelliteSessionMux.DefaultExchangeTimeout"/>.
    /// </summary>
    /// <param name="hubUrl">The only destination the proxy lets through.</param>
    /// <param name="identityKey">The agent's identity key, which signs the relay handshake.</param>
    public static async Task<OrbitTunnelSession> StartAsync(
        Uri hubUrl, ECDsa identityKey, WebSocketSatelliteRelayConnector connector,
        ILoggerFactory loggerFactory, CancellationToken ct)
    {
        var session = new OrbitTunnelSession(hubUrl, loggerFactory);
        session.relayLoop = connector.RunAsync(identityKey, session.ServeRelayAsync, session.stopping.Token);
        session.acceptLoop = session.AcceptAsync(session.stopping.Token);
        session.Completion = Task.WhenAny(session.relayLoop, session.acceptLoop).Unwrap();
        try
        {
            await session.CurrentRelayAsync(ct);
            return session;
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await stopping.CancelAsync();
        listener.Stop();
        await Task.WhenAll(relayLoop, acceptLoop).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        stopping.Dispose();
    }

    private static TaskCompletionSource<SatelliteSessionMux> Fresh() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private Task<SatelliteSessionMux> CurrentRelayAsync(CancellationToken ct) =>
        Volatile.Read(ref relay).Task.WaitAsync(SatelliteSessionMux.DefaultExchangeTimeout, ct);

    /// <summary>
    /// Serves one relay connection: its mux is offered to the proxy until the connection ends.
    /// </summary>
    private async Task ServeRelayAsync(IRelayChannel channel, CancellationToken ct)
    {
        var mux = new SatelliteSessionMux(channel, muxLogger);
        var running = mux.RunAsync(ct);
        Volatile.Read(ref relay).TrySetResult(mux);
        try
        {
            await running;
        }
        finally
        {
            Volatile.Write(ref relay, Fresh());
        }
    }

    private async Task AcceptAsync(CancellationToken ct)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync(ct);
            _ = ServeClientAsync(client, ct);
        }
    }

    /// <summary>
    /// One proxied connection: only <c>CONNECT</c> to the hub is let through; the answer is 200 once
    /// the relay session is open, 502 when it cannot be, and 403 for anything else.
    /// </summary>
    private async Task ServeClientAsync(TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        try
        {
            var local = client.GetStream();
            var (target, early) = await ReadConnectAsync(local, ct);
            if (!string.Equals(target, hubAuthority, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning("El proxy del túnel rechazó un destino que no es el hub: {Destino}.", target);
                await ReplyAsync(local, "403 Forbidden", ct);
                return;
            }

            SatelliteSessionMux mux;
            RelaySessionStream session;
            try
            {
                mux = await CurrentRelayAsync(ct);
                session = await mux.OpenSessionAsync(ct);
            }
            catch (Exception error) when (!ct.IsCancellationRequested)
            {
                logger.LogWarning(error, "No se pudo abrir una sesión hacia el hub a través del relay.");
                await ReplyAsync(local, "502 Bad Gateway", ct);
                return;
            }

            try
            {
                await ReplyAsync(local, "200 Connection Established", ct);
                await session.WriteAsync(early, ct);
                using var pump = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var up = local.CopyToAsync(session, pump.Token);
                var down = session.CopyToAsync(local, pump.Token);
                // Either side closing ends the session; the other copy is then stopped.
                await Task.WhenAny(up, down);
                await pump.CancelAsync();
                await Task.WhenAll(up, down).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
            finally
            {
                await mux.CloseSessionAsync(session);
            }
        }
        catch (Exception error)
        {
            logger.LogDebug(error, "Terminó con error una conexión del proxy del túnel.");
        }
    }

    /// <summary>
    /// Reads the request head. Returns the CONNECT target (null for anything else) and whatever the
    /// client sent after the head, which belongs to the tunnel.
    /// </summary>
    private static async Task<(string? Target, ReadOnlyMemory<byte> Early)> ReadConnectAsync(Stream local, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var length = 0;
        int end;
        while ((end = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8)) < 0)
        {
            var read = length == buffer.Length ? 0 : await local.ReadAsync(buffer.AsMemory(length), ct);
            if (read == 0) return (null, default);
            length += read;
        }
        var requestLine = Encoding.ASCII.GetString(buffer, 0, buffer.AsSpan(0, end + 2).IndexOf("\r\n"u8)).Split(' ');
        var target = requestLine is ["CONNECT", var authority, _] ? authority : null;
        return (target, buffer.AsMemory(end + 4, length - end - 4));
    }

    private static async Task ReplyAsync(Stream local, string status, CancellationToken ct) =>
        await local.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n\r\n"), ct);
}
