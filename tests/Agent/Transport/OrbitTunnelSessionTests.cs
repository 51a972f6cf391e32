/*
 * Checks that OrbitTunnelSession's local proxy tunnels through the relay only a CONNECT to the
 * hub's host and port, and answers any other CONNECT with 403. RelayAsync plays the relay over an
 * HttpListener WebSocket. It authenticates the agent and pushes a policy naming the peer "hub",
 * then grants every ticket, offers every session and echoes data back. Text sent after a CONNECT
 * therefore returns unchanged through the tunnel.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Agent.Transport;
using Microsoft.Extensions.Logging.Abstractions;
using Orbit.Transport.Channels;
using Orbit.Transport.Protocol;

namespace Agent.Tests;

public sealed class OrbitTunnelSessionTests
{
    /// <summary>
    /// A relay on loopback that accepts one agent, lets it see the peer "hub", grants every ticket and
    /// answers each session's data by echoing it.
    /// </summary>
    private static async Task RelayAsync(HttpListener http)
    {
        // Accepts exactly one WebSocket client and wraps it as a relay channel.
        var channel = new WebSocketRelayChannel((await (await http.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket, "agent");
        // The agent's first frame is read and not inspected.
        await channel.ReceiveAsync(default);
        var binding = OrbitRelayChannelBinding.ForHostName("127.0.0.1");
        await channel.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.AuthChallenge, 0, OrbitRelayPayloadCodec.Encode(
            new OrbitRelayChallenge(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), Convert.ToBase64String(binding)))), default);
        // The agent's answer to the challenge is read but never checked, and acceptance follows
        // regardless.
        await channel.ReceiveAsync(default);
        await channel.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.AuthAccepted, 0, default), default);
        await channel.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.PolicyPush, 0,
            OrbitRelayPayloadCodec.Encode(new OrbitRelayPolicyPush(1, true, true, ["hub"], []))), default);
        while (await channel.ReceiveAsync(default) is { } frame)
        {
            // Grants repeat the request id so the agent can match them. Offers go on the opening
            // frame's channel, RelayData frames are sent back unchanged, and any other frame gets
            // no answer.
            var answer = frame.Type switch
            {
                OrbitRelayFrameType.TicketRequest => new OrbitRelayFrame(OrbitRelayFrameType.TicketGrant, 0, OrbitRelayPayloadCodec.Encode(
                    new OrbitRelayTicketGrant(OrbitRelayPayloadCodec.DecodeTicketRequest(frame.Payload.Span).RequestId, "hub", new("t")))),
                OrbitRelayFrameType.SessionOpen => new OrbitRelayFrame(OrbitRelayFrameType.SessionOffer, frame.ChannelId,
                    OrbitRelayPayloadCodec.Encode(new OrbitRelaySessionOffer(Guid.NewGuid(), "hub"))),
                OrbitRelayFrameType.RelayData => frame,
                _ => null,
            };
            if (answer is not null) await channel.SendAsync(answer, default);
        }
    }

    private static async Task<string> ThroughProxyAsync(IWebProxy proxy, string request, string until)
    {
        var address = proxy.GetProxy(new Uri("https://localhost/"))!;
        using var client = new TcpClient();
        await client.ConnectAsync(address.Host, address.Port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        var buffer = new byte[256];
        var received = "";
        // Reads in 256-byte chunks until the marker text appears or the proxy closes the
        // connection, which makes the read return 0.
        while (!received.Contains(until) && await stream.ReadAsync(buffer) is var read and > 0)
            received += Encoding.ASCII.GetString(buffer, 0, read);
        return received;
    }

    [Fact]
    public async Task OnlyAConnectToTheHubIsTunnelledThroughTheRelay()
    {
        // Binding to port 0 finds a free port; the listener is stopped at once so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/relay/" } };
        http.Start();
        var relay = RelayAsync(http);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var connector = new WebSocketSatelliteRelayConnector(new Uri($"ws://127.0.0.1:{port}/relay/"), null,
            NullLogger<WebSocketSatelliteRelayConnector>.Instance);

        await using var tunnel = await OrbitTunnelSession.StartAsync(
            new Uri("https://localhost:5099/agents"), key, connector, NullLoggerFactory.Instance, default);

        // The echoing relay returns "hello" right after the 200 response line.
        Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\nhello",
            await ThroughProxyAsync(tunnel.Proxy!, "CONNECT localhost:5099 HTTP/1.1\r\n\r\nhello", "hello"));
        // Any other host is refused with 403 and no session is opened.
        Assert.StartsWith("HTTP/1.1 403", await ThroughProxyAsync(tunnel.Proxy!, "CONNECT example.com:443 HTTP/1.1\r\n\r\n", "\r\n\r\n"));
    }
}
