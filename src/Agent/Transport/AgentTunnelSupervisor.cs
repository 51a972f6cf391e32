using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Orbit.Transport.Channels;

namespace Agent.Transport;

/// <summary>
/// Why an episode ended.
/// </summary>
public enum AgentEpisodeOutcome
{
    /// <summary>The transport, the hub connection or the hub session ended on its own.</summary>
    Ended,

    /// <summary>The control plane ordered the episode closed to apply a new transport.</summary>
    ClosedByOrder,

    /// <summary>The client's kill switch shut the tunnel.</summary>
    ClosedByKillSwitch,
}

/// <summary>
/// Runs the agent's episodes one after another until the host stops. An order reopens at once and
/// starts the count of failed episodes afresh; any other ending reopens after the
/// <see cref="RelayReconnectSchedule"/> delay, which grows with each episode that did not last and
/// starts again after one that did. A transport on trial is committed once its episode has lasted
/// <see cref="StableEpisode"/>, and rolled back when its episode fails before that.
/// </summary>
public sealed class AgentTunnelSupervisor(
    Func<CancellationToken, Task<AgentEpisodeOutcome>> episode,
    Func<TimeSpan, CancellationToken, Task> delay,
    Func<DateTimeOffset> clock,
    ILogger<AgentTunnelSupervisor> logger,
    ITransportTrial trial)
{
    /// <summary>
    /// How long an episode must stay up to prove its transport.
    /// </summary>
    public static readonly TimeSpan StableEpisode = RelayReconnectSchedule.MinimumStableConnection;

    public async Task RunAsync(CancellationToken ct)
    {
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            var started = clock();
            var running = episode(ct);
            if (trial.IsPending) await CommitOnceStableAsync(running, ct);

            AgentEpisodeOutcome? outcome = null;
            try
            {
                outcome = await running;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Host shutdown: a trial still pending stays on disk and is judged after the restart.
                return;
            }
            catch (Exception error)
            {
                logger.LogError(error, "El episodio terminó con un error.");
            }

            if (outcome == AgentEpisodeOutcome.ClosedByOrder)
            {
                failures = 0;
                continue;
            }
            // A kill switch proves nothing against the transport; an error or an ending before the
            // episode proved stable does.
            if (outcome != AgentEpisodeOutcome.ClosedByKillSwitch && trial.IsPending)
            {
                trial.RollBack();
                logger.LogWarning("El transporte a prueba no se sostuvo: se vuelve a la última configuración buena.");
            }

            failures = RelayReconnectSchedule.AfterConnection(failures, clock() - started);
            var wait = RelayReconnectSchedule.DelayFor(failures);
            logger.LogInformation("El episodio terminó ({Motivo}); se reabre en {Segundos:n0} s.",
                outcome?.ToString() ?? "error", wait.TotalSeconds);
            try
            {
                await delay(wait, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Returns when the episode ends or, if it is still up after <see cref="StableEpisode"/>, once
    /// the trial is committed.
    /// </summary>
    private async Task CommitOnceStableAsync(Task running, CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var stable = delay(StableEpisode, stop.Token);
        if (await Task.WhenAny(running, stable) == stable && stable.IsCompletedSuccessfully && trial.IsPending)
        {
            trial.Commit();
            logger.LogInformation("El transporte a prueba se sostuvo y queda confirmado.");
        }
        await stop.CancelAsync();
    }
}
