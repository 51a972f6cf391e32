/*
 * Drives the client relay handshake and the session stream over the in-memory channel pair, with
 * the test playing the relay's part by hand. It also checks the reconnect schedule's delays and
 * when the failure count is reset.
 */
using System.Security.Cryptography;
using Orbit.Transport.Channels;
using Orbit.Transport.Protocol;

namespace Orbit.Transport.Tests;

public sealed class OrbitChannelTests
{
    private static readonly byte[] Binding = SHA256.HashData("relay.test"u8);

    /// <summary>Runs the client handshake up to the relay's receipt of the AuthResponse (or of nothing).</summary>
    private static async Task<(Task<string?> Run, MemoryRelayChannel Client, MemoryRelayChannel Relay, OrbitRelayHello Hello, byte[] Challenge)>
        StartAsync(ECDsa key, byte[] offeredBinding)
    {
        var (client, relay) = MemoryRelayChannel.Pair();
        // RunAsync is started but not awaited, so this method can act as the relay; the task ends
        // with null on acceptance or with a failure code.
        var run = new RelayClientHandshake(key, "satellite", () => DateTimeOffset.UnixEpoch.AddDays(9000))
            .RunAsync(client, Binding, CancellationToken.None);
        // The client's first frame is its hello, which is kept so tests can check the signature
        // against it.
        var hello = OrbitRelayPayloadCodec.DecodeHello((await relay.ReceiveAsync(default))!.Payload.Span);
        byte[] challenge = RandomNumberGenerator.GetBytes(32);
        // The challenge carries 32 random bytes and the binding the relay claims, both in base64.
        // A binding unequal to the one given to RunAsync ends the run, as the third test shows.
        await relay.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.AuthChallenge, 0, OrbitRelayPayloadCodec.Encode(
            new OrbitRelayChallenge(Convert.ToBase64String(challenge), Convert.ToBase64String(offeredBinding)))), default);
        return (run, client, relay, hello, challenge);
    }

    [Fact]
    public async Task HandshakeIsAcceptedWhenRelayVerifiesTheSignature()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (run, _, relay, hello, challenge) = await StartAsync(key, Binding);
        var response = (await relay.ReceiveAsync(default))!;
        var auth = OrbitRelayPayloadCodec.DecodeAuth(response.Payload.Span);

        Assert.Equal(OrbitRelayFrameType.AuthResponse, response.Type);
        // The signature covers both the role and the binding, so changing either one makes Verify
        // fail.
        Assert.True(OrbitRelayAuthProtocol.Verify(hello, auth, challenge, Binding));
        Assert.False(OrbitRelayAuthProtocol.Verify(hello with { Role = "admin" }, auth, challenge, Binding));
        Assert.False(OrbitRelayAuthProtocol.Verify(hello, auth, challenge, SHA256.HashData("other"u8)));
        // An AuthAccepted frame with an empty payload completes the run with null.
        await relay.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.AuthAccepted, 0, ReadOnlyMemory<byte>.Empty), default);
        Assert.Null(await run);
    }

    [Fact]
    public async Task HandshakeReturnsTheRelaysFailureCode()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (run, _, relay, _, _) = await StartAsync(key, Binding);
        // The AuthResponse is read and ignored, and the relay's failure code comes back unchanged.
        await relay.ReceiveAsync(default);
        await relay.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.Failure, 0,
            OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure("RELAY_AUTH_REJECTED"))), default);
        Assert.Equal("RELAY_AUTH_REJECTED", await run);
    }

    [Fact]
    public async Task HandshakeSignsNothingForAnotherChannel()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (run, client, relay, _, _) = await StartAsync(key, SHA256.HashData("elsewhere"u8));
        Assert.Equal("RELAY_CHANNEL_BINDING_MISMATCH", await run);
        await client.DisposeAsync();
        // Null after the client end closes shows that nothing was sent after the hello, so no
        // AuthResponse was signed.
        Assert.Null(await relay.ReceiveAsync(default));
    }

    [Fact]
    public async Task SessionStreamCarriesBytesBothWays()
    {
        var (local, remote) = MemoryRelayChannel.Pair();
        var stream = new RelaySessionStream(local, 7);
        // 70000 bytes exceed one frame's 65528-byte payload, so the write is split into frames of
        // 65528 and 4472 bytes.
        byte[] data = RandomNumberGenerator.GetBytes(70000);
        await stream.WriteAsync(data);
        var first = (await remote.ReceiveAsync(default))!;
        var second = (await remote.ReceiveAsync(default))!;
        Assert.Equal((OrbitRelayFrameType.RelayData, 7u, 65528), (first.Type, first.ChannelId, first.Payload.Length));
        Assert.Equal(data, first.Payload.ToArray().Concat(second.Payload.ToArray()));

        stream.Deliver("hello "u8.ToArray());
        stream.Deliver("relay"u8.ToArray());
        // Deliver queues incoming bytes for reads, and CompleteReading marks the end that
        // ReadToEndAsync waits for.
        stream.CompleteReading();
        Assert.Equal("hello relay", await new StreamReader(stream).ReadToEndAsync());
        // BytesUp counts written bytes and BytesDown counts delivered ones: 6 + 5 = 11.
        Assert.Equal((70000L, 11L), (stream.BytesUp, stream.BytesDown));

        // The far side already ended, so disposing tells the relay nothing.
        await stream.DisposeAsync();
        await local.DisposeAsync();
        // Null here confirms that no LocalClosed frame was queued before the channel closed.
        Assert.Null(await remote.ReceiveAsync(default));
    }

    [Fact]
    public async Task DisposingSessionStreamSendsLocalClosedOnce()
    {
        var (local, remote) = MemoryRelayChannel.Pair();
        var stream = new RelaySessionStream(local, 9);
        await stream.DisposeAsync();
        // A second dispose after DisposeAsync must send nothing further, which the null at the end
        // checks.
        stream.Dispose();
        var closed = (await remote.ReceiveAsync(default))!;
        Assert.Equal((OrbitRelayFrameType.LocalClosed, 9u), (closed.Type, closed.ChannelId));
        await local.DisposeAsync();
        Assert.Null(await remote.ReceiveAsync(default));
    }

    /// <summary>
    /// Three failures give a 30-second delay and four give 60 seconds.
    /// </summary>
    [Theory]
    [InlineData(3, 30)]
    [InlineData(4, 60)]
    public void ReconnectDelayFollowsTheSchedule(int failures, int seconds) =>
        Assert.Equal(TimeSpan.FromSeconds(seconds), RelayReconnectSchedule.DelayFor(failures));

    [Fact]
    public void OnlyAStableConnectionResetsTheFailureCount()
    {
        // A connection lasting at least 30 seconds resets the count to 0, while one of 29 seconds
        // adds a failure, taking the count from 5 to 6.
        Assert.Equal(0, RelayReconnectSchedule.AfterConnection(5, TimeSpan.FromSeconds(30)));
        Assert.Equal(6, RelayReconnectSchedule.AfterConnection(5, TimeSpan.FromSeconds(29)));
    }
}
