/*
 * Presents one channel id of a multiplexed relay connection as a Stream. Incoming payloads are
 * pushed in with Deliver, queued, and drained by ReadAsync. Writes leave as RelayData frames
 * tagged with the channel id. Byte counters are updated with Interlocked. The closed flag makes
 * sure at most one LocalClosed notice is sent; CompleteReading also sets it, so a session ended by
 * the remote side does not send that notice back on disposal.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Orbit.Transport.Protocol;

namespace Orbit.Transport.Channels;

/// <summary>
/// Un canal de la sesión convertido en un <see cref="Stream"/>: lo que llega del relay se entrega
/// con <see cref="Deliver"/> y se lee del flujo; lo que se escribe sale en tramos hacia el relay.
/// </summary>
public sealed class RelaySessionStream : Stream
{
    private readonly IRelayChannel channel;
    private readonly uint channelId;
    private readonly ILogger? logger;
    /// <summary>
    /// Unbounded, so Deliver never waits; TryWrite only fails once the writer has been completed.
    /// </summary>
    private readonly Channel<ReadOnlyMemory<byte>> inbound =
        System.Threading.Channels.Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
    /// <summary>
    /// This holds what remains of the last payload when the caller's buffer was smaller than it.
    /// </summary>
    private ReadOnlyMemory<byte> current = ReadOnlyMemory<byte>.Empty;
    private long bytesUp;
    private long bytesDown;
    /// <summary>
    /// 0 while open and 1 once closed; it is only changed through Interlocked.Exchange.
    /// </summary>
    private int closed;

    public RelaySessionStream(IRelayChannel channel, uint channelId, ILogger? logger = null)
    {
        this.channel = channel;
        this.channelId = channelId;
        this.logger = logger;
    }

    public uint ChannelId => channelId;
    public long BytesUp => Interlocked.Read(ref bytesUp);
    public long BytesDown => Interlocked.Read(ref bytesDown);

    /// <summary>
    /// Bytes are counted when they are delivered, not when they are read. After completion the
    /// payload is still counted but is not queued.
    /// </summary>
    public void Deliver(ReadOnlyMemory<byte> payload)
    {
        Interlocked.Add(ref bytesDown, payload.Length);
        inbound.Writer.TryWrite(payload);
    }

    /// <summary>
    /// Readers still drain the payloads already queued, and only then get 0.
    /// </summary>
    public void CompleteReading()
    {
        Interlocked.Exchange(ref closed, 1);
        inbound.Writer.TryComplete();
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        // A new payload is fetched only after the previous one has been fully consumed.
        if (current.IsEmpty)
        {
            try
            {
                current = await inbound.Reader.ReadAsync(cancellationToken);
            }
            catch (System.Threading.Channels.ChannelClosedException)
            {
                // A completed, empty queue means end of stream, which Stream signals by returning
                // 0.
                return 0;
            }
        }

        // With a 4096-byte buffer and a 10000-byte payload, 4096 bytes are copied and 5904 are
        // kept for the next read.
        int copied = Math.Min(buffer.Length, current.Length);
        current[..copied].CopyTo(buffer);
        current = current[copied..];
        return copied;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        while (!buffer.IsEmpty)
        {
            // For 100000 bytes, this sends frames of 65528 and 34472 bytes. bytesUp grows only
            // after each send, so if a send throws, the count reflects only the frames already
            // sent.
            int take = Math.Min(buffer.Length, 65528);
            await channel.SendAsync(new OrbitRelayFrame(
                OrbitRelayFrameType.RelayData, channelId, buffer.Slice(0, take)),
                cancellationToken);
            Interlocked.Add(ref bytesUp, take);
            buffer = buffer[take..];
        }
    }

    /// <summary>
    /// The synchronous overloads block on the asynchronous paths.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// This is a no-op because every write is already sent out as frames.
    /// </summary>
    public override void Flush()
    {
    }

    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    public override async ValueTask DisposeAsync()
    {
        // Only the first of DisposeAsync, Dispose and CompleteReading to set the flag can trigger
        // the notice.
        if (Interlocked.Exchange(ref closed, 1) == 0)
            await TellTheRelayAsync();
        // Stream's default DisposeAsync calls Dispose, which completes the queue; closed is
        // already 1 by then, so no second notice is sent.
        await base.DisposeAsync();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // This path cannot await, so the notice is sent in the background; its errors are
            // logged inside TellTheRelayAsync.
            if (Interlocked.Exchange(ref closed, 1) == 0)
                _ = TellTheRelayAsync().AsTask();
            // Completing the queue makes pending and future reads return 0.
            inbound.Writer.TryComplete();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The send uses CancellationToken.None so it is not cut short. Any failure is only logged at
    /// debug level, so disposal never throws because of it.
    /// </summary>
    private async ValueTask TellTheRelayAsync()
    {
        try
        {
            await channel.SendAsync(new OrbitRelayFrame(
                OrbitRelayFrameType.LocalClosed, channelId,
                OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure("RELAY_CONNECTION_CLOSED"))),
                CancellationToken.None);
        }
        catch (Exception exception)
        {
            logger?.LogDebug(exception, "No se pudo avisar al relay del cierre de la sesión del canal {ChannelId}",
                channelId);
        }
    }
}
