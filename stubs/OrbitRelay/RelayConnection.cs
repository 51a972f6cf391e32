// Stands in for the Orbit relay (not in this repository): its side of one satellite's connection, the mirror of
// RelayClientHandshake and of the agent's SatelliteSessionMux.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Security.Cryptography;
using Orbit.Transport.Channels;
using Orbit.Transport.Protocol;

namespace OrbitRelay.StandIn;

/// <summary>Where sessions go (the hub's TCP port) and the key id the hub is seen by.</summary>
public sealed record RelaySettings(IPEndPoint Target, string HubKeyId);

/// <summary>
/// One satellite: the handshake (hello, challenge with the channel binding, signature checked with the hello's
/// public key, accepted or a failure code), a PolicyPush naming the hub, then tickets for the hub, sessions opened
/// with them, and each session's RelayData piped to a TCP connection of its own until either side closes.
/// </summary>
public sealed class RelayConnection(IRelayChannel channel, byte[] channelBinding, RelaySettings settings, ILogger logger)
{
    private readonly ConcurrentDictionary<uint, RelaySessionStream> sessions = new();
    private readonly HashSet<string> tickets = new(StringComparer.Ordinal);

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            if (await AuthenticateAsync(ct) is { } refusal)
            {
                logger.LogWarning("Refused a satellite from {Address}: {Code}", channel.RemoteAddress, refusal);
                await SendAsync(OrbitRelayFrameType.Failure, 0, OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure(refusal)), ct);
                return;
            }
            await SendAsync(OrbitRelayFrameType.AuthAccepted, 0, default, ct);
            await SendAsync(OrbitRelayFrameType.PolicyPush, 0, OrbitRelayPayloadCodec.Encode(
                new OrbitRelayPolicyPush(1, IsSnapshot: true, IsFinal: true, [settings.HubKeyId], [])), ct);
            while (await channel.ReceiveAsync(ct) is { } frame) await RouteAsync(frame, ct);
        }
        catch (OrbitRelayProtocolException error)
        {
            logger.LogWarning("Closed the connection from {Address}: {Code}", channel.RemoteAddress, error.Code);
            await SendAsync(OrbitRelayFrameType.Failure, 0, OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure(error.Code)), ct);
        }
        catch (WebSocketException)
        {
            // A satellite that stops (or loses its network) drops the socket without the close handshake.
        }
        finally
        {
            logger.LogInformation("Satellite from {Address} left", channel.RemoteAddress);
            foreach (var session in sessions.Values) session.CompleteReading();
        }
    }

    /// <summary>Null when the satellite proved its key over this channel, otherwise the failure code.</summary>
    private async Task<string?> AuthenticateAsync(CancellationToken ct)
    {
        var first = await channel.ReceiveAsync(ct);
        if (Unexpected(first, OrbitRelayFrameType.AuthHello) is { } wrong) return wrong;
        var hello = OrbitRelayPayloadCodec.DecodeHello(first!.Payload.Span);
        if (hello is not { Protocol: "orbit-relay-v2", Role: "satellite" }) return "RELAY_AUTH_REJECTED";
        var challenge = RandomNumberGenerator.GetBytes(32);
        await SendAsync(OrbitRelayFrameType.AuthChallenge, 0, OrbitRelayPayloadCodec.Encode(new OrbitRelayChallenge(
            Convert.ToBase64String(challenge), Convert.ToBase64String(channelBinding))), ct);
        var response = await channel.ReceiveAsync(ct);
        if (Unexpected(response, OrbitRelayFrameType.AuthResponse) is { } other) return other;
        if (!OrbitRelayAuthProtocol.Verify(hello, OrbitRelayPayloadCodec.DecodeAuth(response!.Payload.Span), challenge, channelBinding))
            return "RELAY_AUTH_REJECTED";
        logger.LogInformation("Satellite {KeyId} joined from {Address}", hello.KeyId, channel.RemoteAddress);
        return null;
    }

    private static string? Unexpected(OrbitRelayFrame? frame, OrbitRelayFrameType expected) =>
        frame is null ? "RELAY_CONNECTION_CLOSED" : frame.Type != expected ? "RELAY_FRAME_TYPE_UNKNOWN" : null;

    private async Task RouteAsync(OrbitRelayFrame frame, CancellationToken ct)
    {
        switch (frame.Type)
        {
            case OrbitRelayFrameType.RelayData when sessions.TryGetValue(frame.ChannelId, out var session):
                session.Deliver(frame.Payload);
                break;
            case OrbitRelayFrameType.LocalClosed when sessions.TryRemove(frame.ChannelId, out var session):
                session.CompleteReading();
                break;
            case OrbitRelayFrameType.TicketRequest:
                var request = OrbitRelayPayloadCodec.DecodeTicketRequest(frame.Payload.Span);
                if (request.PeerKeyId != settings.HubKeyId)
                {
                    await SendAsync(OrbitRelayFrameType.TicketDeny, 0, OrbitRelayPayloadCodec.Encode(
                        new OrbitRelayTicketDeny(request.RequestId, request.PeerKeyId, "RELAY_PEER_FORBIDDEN")), ct);
                    break;
                }
                var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                tickets.Add(token);
                await SendAsync(OrbitRelayFrameType.TicketGrant, 0, OrbitRelayPayloadCodec.Encode(
                    new OrbitRelayTicketGrant(request.RequestId, request.PeerKeyId, new OrbitRelaySessionTicket(token))), ct);
                break;
            case OrbitRelayFrameType.SessionOpen:
                await OpenAsync(frame.ChannelId, OrbitRelayPayloadCodec.DecodeSessionOpen(frame.Payload.Span).Ticket, ct);
                break;
            default:
                logger.LogDebug("Ignored a {Type} frame on channel {Channel}", frame.Type, frame.ChannelId);
                break;
        }
    }

    /// <summary>A ticket opens one session, on a channel not in use; the hub's port is connected before the offer.</summary>
    private async Task OpenAsync(uint channelId, OrbitRelaySessionTicket ticket, CancellationToken ct)
    {
        if (channelId == 0 || sessions.ContainsKey(channelId) || !tickets.Remove(ticket.Token))
        {
            await SendAsync(OrbitRelayFrameType.Failure, channelId, OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure("RELAY_TICKET_INVALID")), ct);
            return;
        }
        var hub = new TcpClient();
        try
        {
            await hub.ConnectAsync(settings.Target, ct);
        }
        catch (SocketException)
        {
            hub.Dispose();
            await SendAsync(OrbitRelayFrameType.Failure, channelId, OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure("RELAY_PEER_UNAVAILABLE")), ct);
            return;
        }
        var session = sessions[channelId] = new RelaySessionStream(channel, channelId, logger);
        var id = Guid.NewGuid();
        await SendAsync(OrbitRelayFrameType.SessionOffer, channelId, OrbitRelayPayloadCodec.Encode(new OrbitRelaySessionOffer(id, settings.HubKeyId)), ct);
        logger.LogInformation("Session {Session} on channel {Channel} to {Target}", id, channelId, settings.Target);
        _ = PipeAsync(hub, session, ct);
    }

    /// <summary>Either side closing ends the session; the relay tells the satellite (LocalClosed) unless it closed first.</summary>
    private async Task PipeAsync(TcpClient hub, RelaySessionStream session, CancellationToken ct)
    {
        using var _ = hub;
        using var pump = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var toSatellite = hub.GetStream().CopyToAsync(session, pump.Token);
        var toHub = session.CopyToAsync(hub.GetStream(), pump.Token);
        await Task.WhenAny(toSatellite, toHub);
        await pump.CancelAsync();
        await Task.WhenAll(toSatellite, toHub).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        sessions.TryRemove(session.ChannelId, out var _);
        await session.DisposeAsync();
        logger.LogInformation("Session on channel {Channel} closed ({FromSatellite} bytes from the satellite, {ToSatellite} to it)",
            session.ChannelId, session.BytesDown, session.BytesUp);
    }

    private ValueTask SendAsync(OrbitRelayFrameType type, uint channelId, ReadOnlyMemory<byte> payload, CancellationToken ct) =>
        channel.SendAsync(new OrbitRelayFrame(type, channelId, payload), ct);
}
