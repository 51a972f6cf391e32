using Orbit.Transport.Protocol;

namespace Orbit.Transport.Channels;

/// <summary>
/// Lo que concreta el canal hasta el relay: poder escribir y leer tramos enteros sobre él.
/// </summary>
public interface IRelayChannel : IAsyncDisposable
{
    /// <summary>
    /// La dirección del par del otro lado.
    /// </summary>
    string RemoteAddress { get; }

    /// <summary>
    /// Each call carries one whole frame.
    /// </summary>
    ValueTask SendAsync(OrbitRelayFrame frame, CancellationToken cancellationToken);

    /// <summary>
    /// Returns null when the other side has closed the connection.
    /// </summary>
    ValueTask<OrbitRelayFrame?> ReceiveAsync(CancellationToken cancellationToken);
}
