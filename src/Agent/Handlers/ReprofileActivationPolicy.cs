using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// Lo que el agente decide hacer con un paquete ya verificado. Reportar el
/// paquete a la consola y activarlo son decisiones distintas: el paquete se
/// trae en cuanto existe; la activación espera a la ventana de
/// mantenimiento del rol.
/// </summary>
public sealed record ReprofileActivationDecision(
    string Disposition,
    DateTime? NotBeforeUtc,
    string Detail);

/// <summary>
/// Puro y sin efectos: dado el plan que trajo el control plane y la hora
/// actual, decide si arrancar o diferir. Traer el cambio y activarlo van
/// separados para que la activación caiga dentro de la ventana de
/// mantenimiento.
/// </summary>
public static class ReprofileActivationPolicy
{
    public static ReprofileActivationDecision Decide(
        ReprofileActivationPlan? plan,
        string runtime,
        DateTime nowUtc)
    {
        // A missing plan or a blank script both mean there is nothing to run; the package stays
        // staged rather than failing.
        if (plan is null || string.IsNullOrWhiteSpace(plan.Script))
        {
            return new ReprofileActivationDecision(
                "ACTIVATION_UNAVAILABLE",
                null,
                "el control plane no mandó plan de activación: el paquete verificado queda en staging");
        }

        // Checked after the plan so an unsupported runtime is reported only when there was
        // something to activate.
        if (!ReprofileActivationLaunchPlan.IsSupported(runtime))
        {
            return new ReprofileActivationDecision(
                "ACTIVATION_UNAVAILABLE",
                null,
                $"este agente no sabe activar un paquete de runtime {runtime}");
        }

        // Strictly later than now defers; a window start equal to now starts activation, as does a
        // plan with no NotBeforeUtc.
        if (plan.NotBeforeUtc is { } notBefore && notBefore > nowUtc)
        {
            return new ReprofileActivationDecision(
                "ACTIVATION_DEFERRED",
                notBefore,
                $"fuera de la ventana de mantenimiento: el paquete verificado espera hasta {notBefore:O}");
        }

        return new ReprofileActivationDecision(
            "ACTIVATION_STARTED",
            null,
            "dentro de la ventana de mantenimiento");
    }
}

/// <summary>El comando exacto con que el agente desacopla la activación.</summary>
public sealed record ReprofileActivationLaunch(
    string FileName,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory = null);

/// <summary>
/// La activación no se ejecuta dentro del agente: un ayudante corto
/// arranca desacoplado y el resultado se lee después.
///
/// Linux usa una unidad transitoria de systemd, sin shell que le pase
/// argumentos.
/// </summary>
public static class ReprofileActivationLaunchPlan
{
    /// <summary>
    /// Runtime identifiers are compared ordinally and case-sensitively, so "Win-x64" is
    /// unsupported.
    /// </summary>
    public const string WindowsRuntime = "win-x64";
    public const string LinuxRuntime = "linux-x64";

    public static bool IsSupported(string runtime) =>
        runtime == WindowsRuntime || runtime == LinuxRuntime;

    /// <summary>
    /// Callers should check IsSupported first; any other runtime throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static ReprofileActivationLaunch For(string runtime, string runnerPath, string unitName) =>
        runtime switch
        {
            WindowsRuntime => new ReprofileActivationLaunch(
                "powershell.exe",
                ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", runnerPath]),
            // systemd-run resuelve la ruta absoluta con su propio PATH de
            // sistema, así que el shell del runner se busca por el entorno.
            LinuxRuntime => new ReprofileActivationLaunch(
                "systemd-run",
                ["--unit=" + unitName, "--collect", "--property=Type=oneshot",
                 "/usr/bin/env", "bash", runnerPath]),
            _ => throw new ArgumentOutOfRangeException(
                nameof(runtime), runtime, "Este agente no sabe activar un paquete de ese runtime."),
        };
}

/// <summary>
/// Lo que el runner termina escribiendo: el agente lo lee y lo reporta a
/// la consola.
/// </summary>
public sealed record ReprofileActivationRecord(
    int SchemaVersion,
    string PluginProfile,
    string Version,
    int ExitCode,
    string StartedAtUtc,
    string FinishedAtUtc);

/// <summary>
/// Un plan recibido fuera de la ventana. Se guarda en disco: un reinicio
/// del agente no debe olvidar una orden todavía no cumplida.
/// </summary>
public sealed record ReprofileActivationDeferral(
    int SchemaVersion,
    string PluginProfile,
    string Version,
    string Runtime,
    DateTime NotBeforeUtc);

/// <summary>
/// Every record lives inside one slot directory, so slots never share result, log or deferral
/// files.
/// </summary>
public static class ReprofileActivationJournal
{
    public const string ResultFileName = "activation.result.json";
    public const string ReportedFileName = "activation.reported.json";
    public const string LogFileName = "activation.log";
    public const string DeferralFileName = "activation.deferred.json";

    /// <summary>
    /// Case-insensitive reads accept records written with camelCase or PascalCase property names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Any runtime other than win-x64 gets the shell script, so this does not validate the runtime.
    /// </summary>
    public static string ScriptPath(string slotDirectory, string runtime) =>
        Path.Combine(slotDirectory,
            runtime == ReprofileActivationLaunchPlan.WindowsRuntime ? "activate.ps1" : "activate.sh");

    public static string RunnerPath(string slotDirectory, string runtime) =>
        Path.Combine(slotDirectory,
            runtime == ReprofileActivationLaunchPlan.WindowsRuntime ? "activate-runner.ps1" : "activate-runner.sh");

    public static string ResultPath(string slotDirectory) => Path.Combine(slotDirectory, ResultFileName);
    public static string LogPath(string slotDirectory) => Path.Combine(slotDirectory, LogFileName);
    public static string DeferralPath(string slotDirectory) => Path.Combine(slotDirectory, DeferralFileName);

    public static string ReadLog(string slotDirectory) => ReadTextOrEmpty(LogPath(slotDirectory));

    /// <summary>
    /// Null cuando todavía no hay justificante: el runner no terminó o el
    /// justificante no se puede leer.
    /// </summary>
    public static ReprofileActivationRecord? TryRead(string slotDirectory) =>
        TryReadJson<ReprofileActivationRecord>(ResultPath(slotDirectory));

    public static ReprofileActivationDeferral? TryReadDeferral(string slotDirectory) =>
        TryReadJson<ReprofileActivationDeferral>(DeferralPath(slotDirectory));

    public static void WriteDeferral(string slotDirectory, ReprofileActivationDeferral deferral)
    {
        // Writing through a temporary file keeps a crash from leaving a half-written deferral that
        // would later read as null.
        WriteAtomically(DeferralPath(slotDirectory), System.Text.Json.JsonSerializer.Serialize(deferral));
    }

    public static void ClearDeferral(string slotDirectory) => Delete(DeferralPath(slotDirectory));

    /// <summary>Mueve el justificante para reportarlo una sola vez.</summary>
    public static void MarkReported(string slotDirectory)
    {
        var reported = Path.Combine(slotDirectory, ReportedFileName);
        // The earlier reported record is removed first so the move cannot fail on an existing
        // target.
        Delete(reported);
        // If no result exists this throws FileNotFoundException; callers should only mark after
        // TryRead returned a record.
        File.Move(ResultPath(slotDirectory), reported);
    }

    /// <summary>Los slots en disco, en orden estable — para que la limpieza no dependa del sistema de archivos.</summary>
    public static IReadOnlyList<string> Slots(string stagingRoot)
    {
        if (!Directory.Exists(stagingRoot))
        {
            return Array.Empty<string>();
        }

        var slots = Directory.GetDirectories(stagingRoot);
        // Ordinal sorting gives the same order on Windows and Linux regardless of culture.
        Array.Sort(slots, StringComparer.Ordinal);
        return slots;
    }

    private static T? TryReadJson<T>(string path)
        where T : class
    {
        try
        {
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path), ReadOptions)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A result being written by the runner may be partial JSON; returning null lets the
            // next poll retry.
            return null;
        }
    }

    private static string ReadTextOrEmpty(string path)
    {
        try
        {
            // A missing or unreadable log yields an empty string, so reporting never fails because
            // of the log.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    private static void WriteAtomically(string path, string content)
    {
        // A fixed temporary name means two concurrent writers to the same slot would collide.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, content);
        File.Move(temporaryPath, path, overwrite: true);
    }

    private static void Delete(string path)
    {
        try
        {
            // Deleting an absent file, or one that is locked or denied, is silently ignored, so
            // clearing is idempotent.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
