using System.Security.Cryptography;
using Agent.Enrollment;
using Agent.Security;
using Agent.Transport;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;

namespace Agent.Handlers;

/// <summary>
/// El control plane cambia el transporte del Satellite (directo o relevado a través de un relay).
///
/// El transporte pedido se valida con <see cref="AgentTransportPolicy"/>; si ya es el vigente no
/// se toca nada. Si no, se abre una prueba de transporte, se reescribe la configuración de runtime
/// y sólo después se cierra el episodio para aplicarlo.
/// </summary>
public sealed class SetTransportHandler
{
    private readonly AgentOptions options;
    private readonly AgentRuntimeConfigurationLocation location;
    private readonly Action endEpisode;
    private readonly ILogger<SetTransportHandler> logger;

    public SetTransportHandler(AgentOptions options, AgentRuntimeConfigurationLocation location,
        Action endEpisode, ILogger<SetTransportHandler> logger)
    {
        this.options = options;
        this.location = location;
        this.endEpisode = endEpisode;
        this.logger = logger;
    }

    public async Task<AgentCommandResult> HandleAsync(SetTransportCommand command, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(command);

        // The desired relay pin is normalized here, so the comparisons below see the same form on
        // both sides.
        var desired = DesiredTransport(command);

        // Un transporte rechazado devuelve un FAILED limpio sin tocar la configuración ni
        // cerrar el episodio.
        var problem = AgentTransportPolicy.FirstProblem(desired);
        if (problem is not null)
        {
            logger.LogWarning("Se rechaza el transporte pedido: {Motivo}", problem.Message);
            return AgentCommandResult.Fail(problem.Code);
        }

        var current = AgentRuntimeConfigurationReader.UsableTransport(location.Path, logger);
        // A missing or unusable configuration is compared as default transport options. If that
        // already matches, only the file is written and the episode is left open.
        if (IsAlreadyInPlace(current ?? new AgentTransportOptions(), desired))
        {
            if (current is null) await WriteRuntimeConfigurationAsync(RelayTargetOf(desired), ct);
            logger.LogInformation("El transporte pedido ya es el vigente; {Accion}.",
                current is null ? "se materializa el archivo y no se toca el episodio" : "no se toca nada");
            return AgentCommandResult.Ok(new AgentStepResult("set-transport", true, "sin cambios"));
        }

        // Primero se escribe la configuración y sólo después se cierra el episodio: si la
        // escritura falla, el Satellite sigue con el transporte anterior y no se desconecta.
        //
        // Sin configuración previa se escribe primero la actual (sin relay) antes de abrir la prueba.
        if (current is null) await WriteRuntimeConfigurationAsync(relay: null, ct);

        // The trial starts while the previous configuration is on disk, before the new one is
        // written.
        new TransportTrial(location.Path).Begin();
        await WriteRuntimeConfigurationAsync(RelayTargetOf(desired), ct);

        logger.LogWarning(
            "Transporte cambiado a {Mode} por orden del control plane; se cierra el episodio para aplicarlo.",
            command.Mode);
        // endEpisode runs last, only after the new configuration has been written without
        // throwing.
        var result = AgentCommandResult.Ok(new AgentStepResult("set-transport", true, command.Mode));
        endEpisode();
        return result;
    }

    private Task WriteRuntimeConfigurationAsync(AgentRelayTarget? relay, CancellationToken ct) =>
        AgentRuntimeConfigurationWriter.WriteAsync(
            location.Path, Guid.Parse(options.AgentId), options.HubUrl,
            options.VaultDirectory, options.DevTrustServerCertificate, relay, ct);

    private static AgentTransportOptions DesiredTransport(SetTransportCommand command) => new()
    {
        Mode = command.Mode,
        OrbitRelay = command.Relay is null
            ? null
            : new OrbitRelayTransportOptions
            {
                RelayUrl = command.Relay.RelayUrl,
                TlsPinSha256 = AgentRuntimeConfigurationWriter.NormalizeTlsPin(command.Relay.TlsPinSha256),
            },
    };

    /// <summary>
    /// Si llega el mismo transporte no se toca nada (ni el fichero ni el relay que esté en
    /// uso). El pin se compara normalizado.
    /// </summary>
    private static bool IsAlreadyInPlace(AgentTransportOptions current, AgentTransportOptions desired)
    {
        if (!string.Equals(current.Mode, desired.Mode, StringComparison.Ordinal)) return false;
        // For modes other than OrbitRelay the mode alone decides, and relay settings are ignored.
        if (!string.Equals(desired.Mode, "OrbitRelay", StringComparison.Ordinal)) return true;

        // Relay URLs compare ordinally, so case matters. Pins are normalized on both sides, so a
        // pin stored in another format does not count as a change.
        return string.Equals(current.OrbitRelay?.RelayUrl, desired.OrbitRelay?.RelayUrl, StringComparison.Ordinal)
            && string.Equals(AgentRuntimeConfigurationWriter.NormalizeTlsPin(current.OrbitRelay?.TlsPinSha256),
                AgentRuntimeConfigurationWriter.NormalizeTlsPin(desired.OrbitRelay?.TlsPinSha256),
                StringComparison.Ordinal);
    }

    private static AgentRelayTarget? RelayTargetOf(AgentTransportOptions transport) =>
        string.Equals(transport.Mode, "OrbitRelay", StringComparison.Ordinal) && transport.OrbitRelay is { } relay
            ? new AgentRelayTarget(relay.RelayUrl, relay.TlsPinSha256)
            : null;
}
