/*
 * Checks SatelliteSessionMux against an in-memory relay pair. Opening a session first asks the
 * relay for a ticket for the pushed peer, then sends SessionOpen with the granted ticket. The
 * session completes only when the relay offers it. OpenAsync starts the mux, pushes the policy,
 * begins opening and decodes the ticket request, leaving each test to answer with a grant or a
 * deny.
 */
using System.Text;
using Agent.Transport;
using Microsoft.Extensions.Logging.Abstractions;
using Orbit.Transport.Protocol;
using Orbit.Transport.Tests;

namespace Agent.Tests;

public sealed class SatelliteSessionMuxTests
{
    /// <summary>A mux over an in-memory relay that has pushed the given peers, with a session being opened.</summary>
    private static async Task<(MemoryRelayChannel Relay, Task Running, Task<Orbit.Transport.Channels.RelaySessionStream> Opening, OrbitRelayTicketRequest Request)>
        OpenAsync(params string[] peers)
    {
        var (agent, relay) = MemoryRelayChannel.Pair();
        var mux = new SatelliteSessionMux(agent, NullLogger.Instance);
        // The mux must be running before the policy push so that it reads that frame.
        var running = mux.RunAsync(default);
        await relay.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.PolicyPush, 0,
            OrbitRelayPayloadCodec.Encode(new OrbitRelayPolicyPush(1, true, true, peers, []))), default);
        // The opening task is not awaited here; it stays pending until the relay grants a ticket
        // and offers the session.
        var opening = mux.OpenSessionAsync(default);
        // The first frame the mux sends after the push is the ticket request.
        var request = OrbitRelayPayloadCodec.DecodeTicketRequest((await relay.ReceiveAsync(default))!.Payload.Span);
        return (relay, running, opening, request);
    }

    [Fact]
    public async Task ASessionOpenedWithATicketCarriesBytesBothWays()
    {
        var (relay, running, opening, request) = await OpenAsync("hub-key");
        // The request names the peer key id taken from the pushed policy.
        Assert.Equal("hub-key", request.PeerKeyId);
        await relay.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.TicketGrant, 0, OrbitRelayPayloadCodec.Encode(
            new OrbitRelayTicketGrant(request.RequestId, "hub-key", new OrbitRelaySessionTicket("t0k")))), default);
        var open = (await relay.ReceiveAsync(default))!;
        Assert.Equal("t0k", OrbitRelayPayloadCodec.DecodeSessionOpen(open.Payload.Span).Ticket.Token);
        // The offer and the data both use the channel id from SessionOpen; the "pong" is sent
        // before the session is awaited and must be buffered for it.
        await relay.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.SessionOffer, open.ChannelId,
            OrbitRelayPayloadCodec.Encode(new OrbitRelaySessionOffer(Guid.NewGuid(), "hub-key"))), default);
        await relay.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.RelayData, open.ChannelId, "pong"u8.ToArray()), default);

        var session = await opening;
        await session.WriteAsync("ping"u8.ToArray());
        var up = (await relay.ReceiveAsync(default))!;
        var buffer = new byte[8];

        Assert.Equal((OrbitRelayFrameType.RelayData, open.ChannelId, "ping"), (up.Type, up.ChannelId, Encoding.ASCII.GetString(up.Payload.Span)));
        Assert.Equal("pong", Encoding.ASCII.GetString(buffer, 0, await session.ReadAsync(buffer)));
        // Disposing the relay ends RunAsync, after which the session reads 0 bytes, signalling the
        // end of the stream.
        await relay.DisposeAsync();
        await running;
        Assert.Equal(0, await session.ReadAsync(buffer));
    }

    [Fact]
    public async Task TheRelaysRefusalIsReportedWhenNoPeerGrantsATicket()
    {
        var (relay, _, opening, request) = await OpenAsync("hub-key");
        // The deny repeats the request id, and its code surfaces as the Code of the exception that
        // faults the opening task.
        await relay.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.TicketDeny, 0, OrbitRelayPayloadCodec.Encode(
            new OrbitRelayTicketDeny(request.RequestId, "hub-key", "RELAY_PEER_FORBIDDEN"))), default);

        Assert.Equal("RELAY_PEER_FORBIDDEN", (await Assert.ThrowsAsync<OrbitRelayProtocolException>(() => opening)).Code);
    }
}
