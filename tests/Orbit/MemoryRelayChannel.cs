/*
 * Joins two relay channel ends through a pair of unbounded in-memory byte queues, encoding each
 * frame on send and decoding it on receive. Disposing an end completes only its outgoing queue, so
 * the peer's receive yields null once the queued frames are read.
 */
using System.Threading.Channels;
using Orbit.Transport.Channels;
using Orbit.Transport.Protocol;

namespace Orbit.Transport.Tests;

/// <summary>One end of an in-memory relay connection; frames cross it encoded, as on the wire.</summary>
internal sealed class MemoryRelayChannel(ChannelWriter<byte[]> output, ChannelReader<byte[]> input) : IRelayChannel
{
    public static (MemoryRelayChannel, MemoryRelayChannel) Pair()
    {
        Channel<byte[]> up = Channel.CreateUnbounded<byte[]>(), down = Channel.CreateUnbounded<byte[]>();
        // The wiring is crossed: each end writes to the queue the other end reads.
        return (new(up.Writer, down.Reader), new(down.Writer, up.Reader));
    }

    public string RemoteAddress => "memory";

    public ValueTask SendAsync(OrbitRelayFrame frame, CancellationToken cancellationToken) =>
        output.WriteAsync(OrbitRelayFrameCodec.Encode(frame), cancellationToken);

    public async ValueTask<OrbitRelayFrame?> ReceiveAsync(CancellationToken cancellationToken) =>
        await input.WaitToReadAsync(cancellationToken) && input.TryRead(out byte[]? bytes)
            ? OrbitRelayFrameCodec.Decode(bytes) : null;

    public ValueTask DisposeAsync()
    {
        output.TryComplete();
        return ValueTask.CompletedTask;
    }
}
