using System.Net.WebSockets;
using Orbit.Transport.Protocol;

namespace Orbit.Transport.Channels;

/// <summary>
/// El socket del relay convertido en un canal de tramos: cada tramo sale en un mensaje binario
/// completo, y los envíos se serializan porque varios canales escriben en paralelo sobre el
/// mismo socket.
/// </summary>
public sealed class WebSocketRelayChannel : IRelayChannel
{
    private WebSocket socket;
    private readonly byte[] buffer;
    private readonly SemaphoreSlim sendGate = new(1, 1);

    public WebSocketRelayChannel(WebSocket socket, string remoteAddress)
    {
        this.socket = socket;
        RemoteAddress = remoteAddress;
        // Largest incoming message accepted; ReceiveAsync rejects anything that fills it.
        buffer = new byte[65536];
    }

    public string RemoteAddress { get; }

    public async ValueTask SendAsync(OrbitRelayFrame frame, CancellationToken cancellationToken)
    {
        byte[] bytes = OrbitRelayFrameCodec.Encode(frame);
        // Encoding happens before the gate so only the socket write is serialized, keeping each
        // frame a single message.
        await sendGate.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, endOfMessage: true,
                cancellationToken);
        }
        finally
        {
            sendGate.Release();
        }
    }

    public async ValueTask<OrbitRelayFrame?> ReceiveAsync(CancellationToken cancellationToken)
    {
        int offset = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            // A message that has filled the buffer and is still incomplete is rejected, not
            // truncated.
            if (offset == buffer.Length)
                throw new OrbitRelayProtocolException("RELAY_FRAME_TOO_LARGE");
            result = await socket.ReceiveAsync(buffer.AsMemory(offset), cancellationToken);
            // A close message ends the channel as null, matching how callers detect a closed
            // relay.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            // Text messages are a protocol error; only binary messages carry frames.
            if (result.MessageType != WebSocketMessageType.Binary)
                throw new OrbitRelayProtocolException("RELAY_FRAME_MALFORMED");
            offset += result.Count;
        }
        while (!result.EndOfMessage);

        return OrbitRelayFrameCodec.Decode(buffer.AsSpan(0, offset));
    }

    public async ValueTask DisposeAsync()
    {
        // Closes politely only while the close handshake can still be sent; otherwise it just
        // disposes.
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            try
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null,
                    CancellationToken.None);
            }
            catch (WebSocketException)
            {
                // La otra parte ya cerró el socket; no queda nada que hacer.
            }
        }
        socket.Dispose();
        sendGate.Dispose();
    }
}
