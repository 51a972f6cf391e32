using ControlPlane.Core.Security;

namespace Agent;

/// <summary>Ítem de validación de transporte: código estable y mensaje legible.</summary>
public sealed record AgentTransportProblem(string Code, string Message);

/// <summary>Política pura (sin I/O) del <see cref="AgentTransportOptions"/>: qué transporte es válido y qué problema
/// típico produce la configuración. Sin llamadas a la red ni al servidor — solo forma y codificación.
/// <para>El modo se valida con <see cref="AgentTransportDescriptorPolicy"/>; para el modo relay se exige además una
/// URL WebSocket absoluta y, si viene, un pin SHA-256 del certificado TLS del relay.</para></summary>
public static class AgentTransportPolicy
{
    /// <summary>El modo de transporte no es <c>DirectMtls</c> ni <c>OrbitRelay</c>.</summary>
    public const string ModeUnsupported = "TRANSPORT_MODE_UNSUPPORTED";

    /// <summary>Falta la sección de relay con el modo <c>OrbitRelay</c>.</summary>
    public const string RelayRequired = "TRANSPORT_RELAY_REQUIRED";
    /// <summary>La URL o el pin del relay no tienen la forma esperada.</summary>
    public const string RelayInvalid = "TRANSPORT_RELAY_INVALID";

    /// <summary>Primer problema encontrado en <paramref name="transport"/>, o <see langword="null"/> si es válido
    /// (para <c>DirectMtls</c> siempre lo es).</summary>
    public static AgentTransportProblem? FirstProblem(AgentTransportOptions transport)
    {
        // A null options object is a caller error and throws instead of producing a problem.
        ArgumentNullException.ThrowIfNull(transport);

        // Reuso de la política estable para el modo en lugar de duplicar la lista.
        if (!AgentTransportDescriptorPolicy.IsValid(new AgentTransportDescriptor(transport.Mode)))
        {
            return new AgentTransportProblem(
                ModeUnsupported,
                "Agent:Transport:Mode debe ser 'DirectMtls' o 'OrbitRelay'.");
        }

        // Only the exact-case "OrbitRelay" reaches the relay checks. Every other mode the
        // descriptor policy accepts is valid with no further checks.
        if (!string.Equals(transport.Mode, "OrbitRelay", StringComparison.Ordinal))
        {
            return null;
        }

        // Checks stop at the first failure, so a missing relay section hides any URL or pin
        // problem.
        var relay = transport.OrbitRelay;
        if (relay is null)
        {
            return new AgentTransportProblem(
                RelayRequired,
                "Agent:Transport:OrbitRelay es obligatorio cuando el modo de transporte es OrbitRelay.");
        }

        if (!Uri.TryCreate(relay.RelayUrl, UriKind.Absolute, out var relayUri) || (relayUri.Scheme != "wss" && relayUri.Scheme != "ws"))
        {
            return new AgentTransportProblem(
                RelayInvalid,
                "Agent:Transport:OrbitRelay:RelayUrl debe ser una URL WebSocket absoluta (wss:// en producción).");
        }

        // El pin es opcional (un relay de desarrollo puede correr sin TLS), pero si vino tiene que ser el SHA-256
        // hexadecimal de 64 caracteres.
        var normalizedPin = Enrollment.AgentRuntimeConfigurationWriter.NormalizeTlsPin(relay.TlsPinSha256);
        // A null normalized pin means no pin and passes. Otherwise it must be exactly 64 hex
        // digits in either case: the 32 bytes of a SHA-256 digest at two digits each.
        if (normalizedPin is not null && !(normalizedPin.Length == 64 && normalizedPin.All(Uri.IsHexDigit)))
        {
            return new AgentTransportProblem(
                RelayInvalid,
                "Agent:Transport:OrbitRelay:TlsPinSha256 debe ser el SHA-256 hex (64 caracteres) del certificado TLS del relay, o estar ausente si el relay corre sin certificado.");
        }

        return null;
    }
}
