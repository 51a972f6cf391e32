using System.ComponentModel;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;

namespace Agent.Handlers;

/// <summary>
/// Cuántos desenlaces se informaron y cuántas activaciones diferidas se arrancaron en una pasada.
/// </summary>
public sealed record ReprofileActivationPumpResult(int Reported, int Resumed);

// ---------------------------------------------------------------------------------------------
// Lanzamiento: arma el arnés, lo registra como tarea one-shot y lo lanza. No espera a que termine.
// ---------------------------------------------------------------------------------------------
/// <summary>
/// Lanza el arnés de activación como tarea de un solo disparo y suelta el proceso.
///
/// El arnés no corre como hijo que el agente espera: el script que envuelve detiene al agente, y el arnés
/// tiene que sobrevivirlo para escribir el diario.
/// </summary>
public sealed class ReprofileActivationLauncher
{
    private ReprofileActivationOptions _options;

    public ReprofileActivationLauncher(ReprofileActivationOptions options) => _options = options;

    /// <summary>Deja el script de activación escrito en el staging, para que el lanzamiento de la ventana de
    /// mantenimiento ya no tenga nada que descargar entonces.</summary>
    public void WriteScript(string slotDirectory, string runtime, string script)
    {
        // An existing script in the slot is overwritten without a check.
        Directory.CreateDirectory(slotDirectory);
        File.WriteAllText(ReprofileActivationJournal.ScriptPath(slotDirectory, runtime), script);
    }

    /// <param name="slotDirectory">Carpeta del staging donde queda el script.</param>
    /// <param name="runtime">Elige el script y el arnés del sistema operativo del agente.</param>
    /// <param name="pluginProfile">Viaja al diario y al nombre de la tarea.</param>
    /// <param name="version">Viaja al diario y al nombre de la tarea.</param>
    public ReprofileActivationLaunch Launch(string slotDirectory, string runtime, string script, string pluginProfile, string version)
    {
        // This overload always rewrites the script before launching; the other one launches
        // whatever the staging already holds.
        WriteScript(slotDirectory, runtime, script);
        return Launch(slotDirectory, runtime, pluginProfile, version);
    }

    public ReprofileActivationLaunch Launch(string slotDirectory, string runtime, string pluginProfile, string version)
    {
        var scriptPath = ReprofileActivationJournal.ScriptPath(slotDirectory, runtime);
        // Deferred resumes use this overload, so the script must have been written when the
        // activation was planned.
        if (!File.Exists(scriptPath))
            throw new FileNotFoundException("No hay script de activación en el staging.", scriptPath);

        var runnerPath = ReprofileActivationJournal.RunnerPath(slotDirectory, runtime);
        // The runner is regenerated on every launch, so it always carries the current LaunchGrace.
        File.WriteAllText(runnerPath,
            ReprofileActivationRunner.Build(runtime, _options.LaunchGrace, scriptPath, slotDirectory,
                                            pluginProfile, version));

        // The plan's working directory is replaced with the slot so the task runs inside the
        // staging folder.
        var launch = ReprofileActivationLaunchPlan
            .For(runtime, runnerPath, UnitName(pluginProfile, version))
            with { WorkingDirectory = slotDirectory };
        // Start suelta el proceso y no queda nada que esperar.
        var startInfo = new System.Diagnostics.ProcessStartInfo(launch.FileName)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = launch.WorkingDirectory,
        };
        foreach (var argument in launch.Arguments)
            startInfo.ArgumentList.Add(argument);
        // Disposing only releases this handle; the started process keeps running. A null from
        // Start becomes an IOException so callers treat it like any other launch failure.
        using var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new IOException("No se pudo lanzar el activador (" + launch.FileName + ").");
        return launch;
    }

    /// <summary>
    /// El nombre de la tarea se deriva de lo que se proyecta -plugin y versión- y nunca del path.
    /// </summary>
    private static string UnitName(string pluginProfile, string version)
    {
        // Anything outside ASCII letters, digits, '-', '.' and '_' becomes '-': "pdf signer" and
        // "1.2" give "pdf-signer-1.2". The suffix has one-second resolution, so two launches of
        // the same profile and version in the same second get the same name.
        var safe = new string((pluginProfile + "-" + version)
            .Select(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-')
            .ToArray());
        return $"clm-agent-reprofile-{safe}-{DateTime.UtcNow:yyyyMMddHHmmss}";
    }
}

/// <summary>
/// Informa al Core los desenlaces que quedaron en el diario y arranca las activaciones diferidas cuya
/// ventana ya se abrió.
/// </summary>
public sealed class ReprofileActivationPump
{
    private ReprofileStagingOptions _staging;
    private ReprofileActivationLauncher _launcher;
    private ILogger<ReprofileActivationPump>? _logger;

    public ReprofileActivationPump(ReprofileStagingOptions staging, ReprofileActivationLauncher launcher,
                                   ILogger<ReprofileActivationPump>? logger = null)
    {
        _staging = staging;
        _launcher = launcher;
        _logger = logger;
    }

    /// <summary>Cada cuánto corre una pasada.</summary>
    public static TimeSpan DefaultInterval { get; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Una pasada. El envío al Core no avanza el diario cuando falla: es lo que deja el desenlace pendiente de
    /// informar y no perdido.
    /// </summary>
    public async Task<ReprofileActivationPumpResult> PumpOnceAsync(
        IReprofileActivationSink sink, DateTime nowUtc, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var reported = 0;
        var resumed = 0;

        // Per slot, the outcome is reported before any deferred launch. An exception from one slot
        // aborts the rest of the pass, and RunAsync logs it.
        foreach (var slot in ReprofileActivationJournal.Slots(_staging.StagingRoot))
        {
            // Cancellation is checked only between slots; a slot in progress finishes its report
            // and resume.
            ct.ThrowIfCancellationRequested();
            if (await TryReportAsync(slot, sink, ct)) reported++;
            if (TryResume(slot, nowUtc)) resumed++;
        }
        return new ReprofileActivationPumpResult(reported, resumed);
    }

    public async Task RunAsync(IReprofileActivationSink sink, Func<DateTime> clock,
                                TimeSpan interval, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(clock);
        using var ticks = new PeriodicTimer(interval);
        while (true)
        {
            // The clock is read once per pass. An OperationCanceledException that does not come
            // from ct is logged like any other failure, and the loop goes on.
            try { await PumpOnceAsync(sink, clock(), ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) { _logger?.LogWarning(ex, "La pasada de activaciones de re-perfilado falló; se reintenta en el próximo ciclo."); }
            // If a pass takes longer than the interval, the next tick completes at once; missed
            // ticks do not pile up. PeriodicTimer rejects a zero or negative interval.
            try { if (!await ticks.WaitForNextTickAsync(ct)) return; }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task<bool> TryReportAsync(string slot, IReprofileActivationSink sink, CancellationToken ct)
    {
        var record = ReprofileActivationJournal.TryRead(slot);
        if (record is null) return false;

        // The outcome depends on the exit code and the log together, not on the exit code alone.
        var outcome = ReprofileActivationMarkers.Classify(record.ExitCode, ReprofileActivationJournal.ReadLog(slot));
        var report = new AgentReprofileActivationReport(record.PluginProfile, record.Version, outcome,
            record.ExitCode, record.StartedAtUtc, record.FinishedAtUtc);

        if (!await sink.ReportAsync(report, ct))
        {
            _logger?.LogWarning("El control plane no asentó el desenlace {Outcome} del re-perfilado {Profile}/{Version}; " +
                                "queda pendiente y se reintenta.", outcome, record.PluginProfile, record.Version);
            return false;
        }
        // The mark comes only after the sink accepts. A stop between the two sends the same
        // outcome again on the next pass, so the sink must accept duplicates.
        ReprofileActivationJournal.MarkReported(slot);
        return true;
    }

    private bool TryResume(string slot, DateTime nowUtc)
    {
        var deferral = ReprofileActivationJournal.TryReadDeferral(slot);
        // A window whose NotBeforeUtc equals now counts as open; nowUtc has to be UTC to compare
        // against the stored value.
        if (deferral is null || deferral.NotBeforeUtc > nowUtc) return false;

        // The deferral is cleared before the launch, so a failed launch is logged once and later
        // passes do not retry it.
        ReprofileActivationJournal.ClearDeferral(slot);
        try
        {
            _launcher.Launch(slot, deferral.Runtime, deferral.PluginProfile, deferral.Version);
            _logger?.LogWarning("Se abrió la ventana de mantenimiento: arranca la activación del re-perfilado {Profile}/{Version}.",
                                deferral.PluginProfile, deferral.Version);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            _logger?.LogError(ex, "No se pudo arrancar la activación diferida del re-perfilado {Profile}/{Version}.",
                              deferral.PluginProfile, deferral.Version);
            return false;
        }
    }
}

/// <summary>
/// Un paquete ya escrito en el staging, con el perfil y la versión que trae.
/// </summary>
public sealed record StagedPackage(string StagedPath, string PluginProfile, string Version);

/// <summary>
/// El motivo del rechazo como código estable; el texto lo parafrasea un humano y un contrato no se fija en él.
/// <see cref="Detail"/> lleva la descripción de lo que provocó el rechazo.
/// </summary>
public sealed class PackageVerificationException(string code, string? detail = null)
    : Exception(code)
{
    /// <summary>
    /// The code is carried in Message, so Code and Message are always the same text.
    /// </summary>
    public string Code => Message;

    public string? Detail { get; } = detail;
}

public sealed record ReprofileStagingOptions(string StagingRoot);

/// <summary>Los bytes tal cual llegaron: lo único que el pipeline está autorizado a mirar hasta haberlos
/// verificado.</summary>
public sealed record ReprofilePackageBytes(byte[] Archive, byte[] Signature);
