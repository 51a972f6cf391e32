using System.Net.WebSockets;

namespace Orbit.Transport.Channels;

/// <summary>
/// El socket que habla con el relay: exige la huella del certificado del relay cuando el que
/// llama la aporta.
///
/// Vive aquí porque lo usan los dos lados que llevan uno: el router y la administración
/// privada.
/// </summary>
public static class OrbitRelayClientSocket
{
    /// <summary>
    /// With no pin the callback stays null and the default chain validation applies.
    /// </summary>
    public static ClientWebSocket Create(string? tlsPinSha256)
    {
        ClientWebSocket socket = new();
        socket.Options.RemoteCertificateValidationCallback =
            OrbitRelayCertificatePin.Validator(tlsPinSha256);
        return socket;
    }
}
