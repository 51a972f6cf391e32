using System;
using System.Threading;
using System.Threading.Tasks;
using Agent.Crypto;
using Agent.Enrollment;
using Agent.Handlers;
using Agent.Security;
using Agent.Transport;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// Servicio de fondo del agente de despliegue: enlaza con el hub del control plane
/// (autenticado con certificado de cliente) y ejecuta los comandos que recibe.
/// <para>
/// Cada episodio (certificado de identidad, opciones, firmante de resultados y canal
/// seguro) lo resuelve <see cref="RunEpisodeAsync"/> en cada vuelta del
/// <see cref="AgentTunnelSupervisor"/>: un cambio de transporte abre un episodio con la
/// configuración nueva, sin reiniciar el proceso.
/// </para>
/// </summary>
public sealed class AgentWorker(
    AgentOptions opts,
    IAgentCommandHandler handler,
    AgentIdentityStore identityStore,
    AgentCredentialKeyStore credentialKeys,
    AgentRuntimeSecurityContext runtimeSecurity,
    ISecretStore vault,
    AgentRuntimeConfigurationLocation runtimeConfiguration,
    AgentEpisodeEndSignal episodeEndSignal,
    ReprofileActivationPump activationPump,
    ILoggerFactory loggerFactory) : BackgroundService
{
    /// <summary>
    /// One trial object for the whole process, shared by the supervisor and every episode's
    /// connection, so its state outlives each episode.
    /// </summary>
    private readonly ITransportTrial trial = new TransportTrial(runtimeConfiguration.Path);

    protected override Task ExecuteAsync(CancellationToken ct)
    {
        // Runs once per process, before the first episode, not on every reconnect.
        VaultFileGuard.CloseAndReport(opts.VaultDirectory,
            loggerFactory.CreateLogger(typeof(VaultFileGuard)), () => DateTimeOffset.UtcNow);

        // The supervisor owns the loop: it calls the episode delegate again after each outcome, so
        // this task ends only when the host stops.
        return new AgentTunnelSupervisor(
            RunEpisodeAsync,
            (span, token) => Task.Delay(span, token),
            () => DateTimeOffset.UtcNow,
            loggerFactory.CreateLogger<AgentTunnelSupervisor>(),
            trial).RunAsync(ct);
    }

    /// <summary>
    /// Un episodio completo: abre el canal seguro, la conexión y los repartidores
    /// y espera a que el episodio termine. Devuelve el motivo del cierre, y el
    /// <see cref="AgentTunnelSupervisor"/> decide en función de él.
    /// </summary>
    private async Task<AgentEpisodeOutcome> RunEpisodeAsync(CancellationToken ct)
    {
        var log = loggerFactory.CreateLogger<AgentWorker>();

        // Armado antes que cualquier otra cosa del episodio, incluida la carga de
        // configuración: una orden del control plane que llegue mientras el
        // episodio todavía se está montando también ha de provocar el cierre.
        var episodeEnd = episodeEndSignal.Arm();

        // Las opciones del episodio se releen de la configuración de ejecución en
        // cada vuelta.
        var episodeOptions = AgentRuntimeConfigurationReader.ForEpisode(opts, runtimeConfiguration.Path, log);
        // Reloaded on every episode, so a renewed identity certificate takes effect on the next
        // reconnect; disposed when the episode returns.
        using var identity = await identityStore.LoadRequiredAsync(ct);
        // Results are signed with the identity's key, so signer and certificate always belong to
        // the same episode.
        using var resultSigningKey = AgentMessageSigningKey.FromCertificate(identity);

        var signedCommands = new AgentSignedCommandProcessor(
            handler, vault, runtimeSecurity, resultSigningKey,
            loggerFactory.CreateLogger<AgentSignedCommandProcessor>());
        // Without the offline queue enabled the connection receives null and has no queue to
        // synchronise.
        var offlineQueue = episodeOptions.OfflineQueue.Enabled
            ? new AgentOfflineQueueSynchronizer(signedCommands,
                new AgentOfflineQueueStore(vault, episodeOptions.OfflineQueue),
                episodeOptions.OfflineQueue,
                loggerFactory.CreateLogger<AgentOfflineQueueSynchronizer>())
            : null;

        // Declared before the hub connection so it is disposed after the connection, in reverse
        // order of the using declarations.
        await using var transport = await AgentTransportSessionFactory.OpenAsync(
            episodeOptions, identity, loggerFactory, ct);
        var conn = AgentHubConnectionFactory.Create(
            episodeOptions.HubUrl, identity, transport.Proxy, automaticReconnect: true,
            trustDevServerCertificate: episodeOptions.DevTrustServerCertificate);
        await using var agent = new AgentConnection(
            conn, episodeOptions.AgentId, credentialKeys, runtimeSecurity, signedCommands,
            transport.Descriptor, offlineQueue,
            loggerFactory.CreateLogger<AgentConnection>(),
            null, null, vault, trial);

        // The activation pump starts only after the connection has started, so it never sends on a
        // connection that is not yet open.
        await agent.StartAsync(ct);

        // Las activaciones se entregan por la conexión de este episodio y se
        // detienen cuando el episodio se cierra.
        using var activationScope = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var activations = activationPump.RunAsync(new HubReprofileActivationSink(conn),
            () => DateTime.UtcNow, ReprofileActivationPump.DefaultInterval, activationScope.Token);
        try
        {
            // Any exception from the core propagates to the supervisor after the finally has
            // stopped the pump.
            return await RunEpisodeCoreAsync(ct, log, transport, agent, episodeEnd);
        }
        finally
        {
            // Cancel, then await, so the pump has fully stopped before the connection and
            // transport are disposed by the using declarations.
            await activationScope.CancelAsync();
            await activations;
        }
    }

    /// <summary>
    /// Lo que queda del episodio una vez abiertos su conexión y sus repartidores:
    /// espera a lo que antes lo cierre y devuelve el motivo de ese cierre, que el
    /// supervisor es quien decide a qué obliga.
    /// </summary>
    private static async Task<AgentEpisodeOutcome> RunEpisodeCoreAsync(
        CancellationToken ct, ILogger<AgentWorker> log, IAgentTransportSession transport,
        AgentConnection agent, Task episodeEnd)
    {
        var ended = await WhenTheEpisodeEndsAsync(ct, transport, agent, episodeEnd);

        // Checked first: when the order and another ending complete together, WhenAny may return
        // either, so only the returned task decides.
        if (ReferenceEquals(ended, episodeEnd))
        {
            // Orden del control plane: el supervisor abre el siguiente episodio con
            // la configuración nueva.
            log.LogWarning("El control plane cambió el transporte: se cierra el episodio y se reabre " +
                "con la configuración nueva.");
            return AgentEpisodeOutcome.ClosedByOrder;
        }

        if (ReferenceEquals(ended, agent.TunnelClosed))
        {
            log.LogWarning("El kill-switch del cliente apagó el túnel: se cierra el transporte y se " +
                "reintentará.");
            return AgentEpisodeOutcome.ClosedByKillSwitch;
        }

        // Awaiting the finished task rethrows its fault or cancellation; host shutdown surfaces
        // here as an OperationCanceledException.
        await ended;
        return AgentEpisodeOutcome.Ended;
    }

    /// <summary>
    /// El episodio termina cuando cae el host, cuando cae el canal seguro o la
    /// conexión con el control plane, cuando el kill-switch apaga el túnel, cuando
    /// se pierde la sesión del hub o cuando el control plane dispara
    /// <paramref name="episodeEnd"/>. Devuelve la tarea que terminó primero.
    /// </summary>
    public static Task<Task> WhenTheEpisodeEndsAsync(
        CancellationToken hostLifetime,
        IAgentTransportSession transport,
        AgentConnection agent,
        Task episodeEnd)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(agent);
        ArgumentNullException.ThrowIfNull(episodeEnd);

        // Task.Delay with an infinite timeout completes only when the host token is cancelled,
        // turning shutdown into one more racing task. Its token is released when the episode
        // ends, so no delay or host-token registration outlives the episode.
        var episodeOver = CancellationTokenSource.CreateLinkedTokenSource(hostLifetime);
        var ended = Task.WhenAny(
            Task.Delay(Timeout.Infinite, episodeOver.Token),
            transport.Completion,
            agent.Completion,
            agent.TunnelClosed,
            agent.HubSessionLost,
            episodeEnd);
        _ = ended.ContinueWith(_ => { episodeOver.Cancel(); episodeOver.Dispose(); }, TaskScheduler.Default);
        return ended;
    }
}
