using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Orbit.Transport.Channels;
using Orbit.Transport.Protocol;

namespace Agent.Transport;

/// <summary>
/// Many relay sessions over one authenticated relay connection. The relay pushes the peers this
/// satellite may reach (PolicyPush); to open a session the mux asks a ticket for one of them
/// (TicketRequest, answered by TicketGrant or TicketDeny on channel 0), presents it on a fresh
/// channel (SessionOpen, answered on that channel by SessionOffer or Failure), and from then on the
/// channel's RelayData is the session's byte stream, a <see cref="RelaySessionStream"/>.
/// </summary>
public sealed class SatelliteSessionMux(IRelayChannel channel, ILogger logger)
{
    /// <summary>
    /// How long the mux waits for the relay to answer one exchange: the first inventory of peers, a
    /// ticket, a session offer.
    /// </summary>
    public static readonly TimeSpan DefaultExchangeTimeout = TimeSpan.FromSeconds(15);

    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<OrbitRelayFrame>> tickets = new();
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<OrbitRelayFrame>> offers = new();
    private readonly ConcurrentDictionary<uint, RelaySessionStream> sessions = new();
    private readonly TaskCompletionSource inventoryKnown = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SortedSet<string> peers = new(StringComparer.Ordinal);
    private long generation = long.MinValue;
    private int lastChannelId;
    private volatile bool closed;

    /// <summary>
    /// Reads the relay connection until it closes, routing each frame; then every pending exchange
    /// fails and every open session reaches its end of stream.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (await channel.ReceiveAsync(ct) is { } frame)
            {
                Route(frame);
            }
        }
        finally
        {
            closed = true;
            var gone = new OrbitRelayProtocolException("RELAY_CONNECTION_CLOSED");
            inventoryKnown.TrySetException(gone);
            foreach (var pending in tickets.Values) pending.TrySetException(gone);
            foreach (var pending in offers.Values) pending.TrySetException(gone);
            foreach (var session in sessions.Values) session.CompleteReading();
        }
    }

    /// <summary>
    /// Opens a session with the first visible peer (in ordinal order of key id) that grants a ticket.
    /// Throws <see cref="OrbitRelayProtocolException"/> with the relay's code when none does or the
    /// offer is refused, and <see cref="TimeoutException"/> when the relay does not answer.
    /// </summary>
    public async Task<RelaySessionStream> OpenSessionAsync(CancellationToken ct)
    {
        await inventoryKnown.Task.WaitAsync(DefaultExchangeTimeout, ct);
        string[] candidates;
        lock (peers) candidates = [.. peers];

        var refusal = "RELAY_PEER_UNAVAILABLE";
        foreach (var peer in candidates)
        {
            var requestId = Guid.NewGuid();
            var answer = await ExchangeAsync(tickets, requestId, new OrbitRelayFrame(OrbitRelayFrameType.TicketRequest, 0,
                OrbitRelayPayloadCodec.Encode(new OrbitRelayTicketRequest(requestId, peer))), ct);
            if (answer.Type == OrbitRelayFrameType.TicketDeny)
            {
                refusal = OrbitRelayPayloadCodec.DecodeTicketDeny(answer.Payload.Span).Code;
                continue;
            }

            var ticket = OrbitRelayPayloadCodec.DecodeTicketGrant(answer.Payload.Span).Ticket;
            var channelId = (uint)Interlocked.Increment(ref lastChannelId);
            // Known before SessionOpen leaves, so data the relay sends right after its offer is kept.
            var session = new RelaySessionStream(channel, channelId, logger);
            sessions[channelId] = session;
            OrbitRelayFrame offer;
            try
            {
                offer = await ExchangeAsync(offers, channelId, new OrbitRelayFrame(OrbitRelayFrameType.SessionOpen, channelId,
                    OrbitRelayPayloadCodec.Encode(new OrbitRelaySessionOpen(ticket))), ct);
            }
            catch
            {
                sessions.TryRemove(channelId, out _);
                throw;
            }
            if (offer.Type == OrbitRelayFrameType.SessionOffer)
            {
                logger.LogDebug("Sesión {Sesion} abierta en el canal {Canal}.",
                    OrbitRelayPayloadCodec.DecodeSessionOffer(offer.Payload.Span).SessionId, channelId);
                return session;
            }
            sessions.TryRemove(channelId, out _);
            throw new OrbitRelayProtocolException(OrbitRelayPayloadCodec.DecodeFailure(offer.Payload.Span).Code);
        }
        throw new OrbitRelayProtocolException(refusal);
    }

    /// <summary>
    /// Ends a session the agent no longer uses: the relay is told (LocalClosed, unless the relay
    /// closed it first) and its channel is forgotten.
    /// </summary>
    public async ValueTask CloseSessionAsync(RelaySessionStream session)
    {
        sessions.TryRemove(session.ChannelId, out _);
        await session.DisposeAsync();
    }

    private void Route(OrbitRelayFrame frame)
    {
        switch (frame.Type)
        {
            case OrbitRelayFrameType.RelayData when sessions.TryGetValue(frame.ChannelId, out var session):
                session.Deliver(frame.Payload);
                break;
            case OrbitRelayFrameType.SessionOffer or OrbitRelayFrameType.Failure
                when offers.TryRemove(frame.ChannelId, out var pending):
                pending.TrySetResult(frame);
                break;
            case OrbitRelayFrameType.LocalClosed or OrbitRelayFrameType.Failure
                when sessions.TryRemove(frame.ChannelId, out var session):
                session.CompleteReading();
                break;
            case OrbitRelayFrameType.TicketGrant:
                Answer(OrbitRelayPayloadCodec.DecodeTicketGrant(frame.Payload.Span).RequestId, frame);
                break;
            case OrbitRelayFrameType.TicketDeny:
                Answer(OrbitRelayPayloadCodec.DecodeTicketDeny(frame.Payload.Span).RequestId, frame);
                break;
            case OrbitRelayFrameType.PolicyPush:
                Apply(OrbitRelayPayloadCodec.DecodePolicyPush(frame.Payload.Span));
                break;
            default:
                logger.LogDebug("Se ignora un tramo {Tipo} del relay en el canal {Canal}.", frame.Type, frame.ChannelId);
                break;
        }
    }

    private void Answer(Guid requestId, OrbitRelayFrame frame)
    {
        if (tickets.TryRemove(requestId, out var pending)) pending.TrySetResult(frame);
    }

    /// <summary>
    /// A push older than the one applied is stale. A snapshot of a newer generation replaces the
    /// inventory (a snapshot may come in several pushes of one generation, the last one final); a
    /// delta adds and removes. The inventory is known once a delta or a final snapshot arrives.
    /// </summary>
    private void Apply(OrbitRelayPolicyPush push)
    {
        lock (peers)
        {
            if (push.Generation < generation) return;
            if (push.IsSnapshot && push.Generation > generation) peers.Clear();
            generation = push.Generation;
            peers.ExceptWith(push.RemoveKeyIds);
            peers.UnionWith(push.AddKeyIds);
        }
        if (!push.IsSnapshot || push.IsFinal) inventoryKnown.TrySetResult();
    }

    private async Task<OrbitRelayFrame> ExchangeAsync<TKey>(
        ConcurrentDictionary<TKey, TaskCompletionSource<OrbitRelayFrame>> pending, TKey key,
        OrbitRelayFrame request, CancellationToken ct) where TKey : notnull
    {
        var answer = new TaskCompletionSource<OrbitRelayFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[key] = answer;
        try
        {
            // Checked after registering, so a connection that closes meanwhile fails this exchange too.
            if (closed) throw new OrbitRelayProtocolException("RELAY_CONNECTION_CLOSED");
            await channel.SendAsync(request, ct);
            return await answer.Task.WaitAsync(DefaultExchangeTimeout, ct);
        }
        finally
        {
            pending.TryRemove(key, out _);
        }
    }
}
