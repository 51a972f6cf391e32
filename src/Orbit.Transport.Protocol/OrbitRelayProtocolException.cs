namespace Orbit.Transport.Protocol;

/// <summary>
/// A relay protocol violation. The message is the stable code alone, so no payload detail travels with it.
/// </summary>
public sealed class OrbitRelayProtocolException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
