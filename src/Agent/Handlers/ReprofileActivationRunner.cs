/*
 * Produces the text of a detached harness script that runs the control plane's activation script
 * and records how it ended. Build picks a PowerShell or bash builder by runtime. Each builder
 * embeds quoted paths under the slot directory plus profile and version, sleeps for the grace
 * period, and runs the activation script with stdout and stderr going into activation.log. It then
 * writes activation.result.json through a .tmp file and a rename. Both builders write the same six
 * JSON fields, so the result file has one shape across runtimes.
 */
using System.Text;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// Construye el arnés que corre el script de mantenimiento que emitió el control plane.
///
/// El arnés no es una mejora del script: es lo que hace que la activación sea observable. El script real
/// detiene al agente y reemplaza el árbol entero -incluido el binario que ejecuta- y un proceso que muere con
/// su padre no puede contar el desenlace. El arnés sí sobrevive, escribe el diario y se va.
/// </summary>
public static class ReprofileActivationRunner
{
    /// <summary>
    /// Runtime must equal "win-x64" or "linux-x64" exactly, as an ordinal comparison. Any other
    /// value, including a different letter case, throws ArgumentOutOfRangeException, so the
    /// launcher never writes a runner file for it. Only the Linux text passes through LineFeedOnly;
    /// the Windows harness keeps whatever line endings the raw string carries.
    /// </summary>
    public static string Build(string runtime, TimeSpan grace, string scriptPath, string slotDirectory,
                               string pluginProfile, string version) => runtime switch
    {
        "win-x64" => BuildWindows(grace, scriptPath, slotDirectory, pluginProfile, version),
        "linux-x64" => LineFeedOnly(BuildLinux(grace, scriptPath, slotDirectory, pluginProfile, version)),
        _ => throw new ArgumentOutOfRangeException(nameof(runtime), runtime,
                 "Este agente no sabe activar un paquete de ese runtime."),
    };

    /// <summary>
    /// Los .sh van con fin de línea LF. El texto sale de un raw string de C# cuyo contenido hereda el fin de
    /// línea del checkout: un shebang con \r no se resuelve y bash devuelve 127 sin decir palabra.
    /// </summary>
    private static string LineFeedOnly(string script) =>
        script.Replace("\r\n", "\n", StringComparison.Ordinal);

    /// <summary>
    /// The $$ raw string keeps single braces literal for PowerShell and the JSON text; only
    /// double-brace holes are interpolated. The grace is rounded up to whole seconds: 2.1 s gives
    /// Start-Sleep -Seconds 3, and 0 s gives 0. If $LASTEXITCODE is still null after the call, the
    /// exit code becomes -1, so the JSON number is never empty. The log write sits in an empty
    /// catch so a failure there cannot stop the result file from being written. Timestamps use the
    /// round-trip 'o' format with fractional seconds.
    /// </summary>
    private static string BuildWindows(TimeSpan grace, string scriptPath, string slotDirectory,
                                       string pluginProfile, string version) => $$"""
        # CLM Platform - arnes de activacion de un re-perfilado.
        # Corre el script de mantenimiento que emitio el control plane y deja escrito COMO TERMINO, porque el
        # proceso que lo lanzo -el agente- es justamente el que ese script va a detener y reemplazar.
        #
        # NO lleva $ErrorActionPreference = 'Stop' a proposito: si el script de activacion falla, este arnes tiene
        # que seguir vivo lo justo para escribir el diario. Un arnes que muere con su script deja el peor de los
        # desenlaces -un rollback- sin una sola linea que lo cuente.
        $ErrorActionPreference = 'Continue'
        $ProgressPreference = 'SilentlyContinue'

        $ActivationScript = {{PowerShellLiteral(scriptPath)}}
        $LogPath = {{PowerShellLiteral(Path.Combine(slotDirectory, "activation.log"))}}
        $ResultPath = {{PowerShellLiteral(Path.Combine(slotDirectory, "activation.result.json"))}}
        $TempResultPath = "$ResultPath.tmp"
        $PluginProfile = {{PowerShellLiteral(pluginProfile)}}
        $PackageVersion = {{PowerShellLiteral(version)}}

        # La gracia: el agente contesta la orden DESPUES de que su handler retorne, y el handler ya volvio con esto
        # lanzado. Sin este margen el Stop-Service podria llegar antes que la respuesta firmada.
        Start-Sleep -Seconds {{(int)Math.Ceiling(grace.TotalSeconds)}}

        $StartedAtUtc = [DateTimeOffset]::UtcNow.ToString('o')
        # El 2>&1 trae el flujo de error, que es por donde salen las dos frases que distinguen un rollback de un
        # fallo que no toco nada.
        #
        # La salida se CAPTURA en una variable y se escribe despues, con $LASTEXITCODE leido en la linea siguiente
        # a la llamada nativa. Que esto haga falta NO esta demostrado y conviene decirlo: medido, mover el
        # `$ExitCode = $LASTEXITCODE` detras del Set-Content no cambia nada, porque un cmdlet no toca esa variable
        # -- solo la pisa otra llamada NATIVA. Es una precaucion contra la linea que alguien agregue en medio, no
        # un arreglo de algo que hoy falle, y no hay ningun test que la vigile: si se toca este bloque, hay que
        # razonarlo a mano.
        $Output = & powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File $ActivationScript 2>&1
        $ExitCode = $LASTEXITCODE
        if ($null -eq $ExitCode) { $ExitCode = -1 }
        $FinishedAtUtc = [DateTimeOffset]::UtcNow.ToString('o')

        try { Set-Content -LiteralPath $LogPath -Value ($Output | Out-String) -Encoding utf8 } catch { }

        # El diario se publica con un rename: quien lo lee es un agente que acaba de arrancar despues de un
        # reemplazo de binario, y un archivo a medio escribir se leeria como un desenlace que no ocurrio.
        $Json = '{"schemaVersion":1,"pluginProfile":"' + $PluginProfile + '","version":"' + $PackageVersion +
            '","exitCode":' + $ExitCode + ',"startedAtUtc":"' + $StartedAtUtc + '","finishedAtUtc":"' +
            $FinishedAtUtc + '"}'
        Set-Content -LiteralPath $TempResultPath -Value $Json -Encoding utf8 -NoNewline
        Move-Item -LiteralPath $TempResultPath -Destination $ResultPath -Force
        """;

    /// <summary>
    /// umask 077 leaves the log, the temporary file and the final result file readable only by the
    /// owning user. set -u aborts the harness on any unset variable. exit_code reads $? on the line
    /// right after the activation run, before the date substitution replaces it. Timestamps carry
    /// whole seconds with a Z suffix, unlike the fractional seconds of the Windows harness. The log
    /// is overwritten, not appended, on each run.
    /// </summary>
    private static string BuildLinux(TimeSpan grace, string scriptPath, string slotDirectory,
                                     string pluginProfile, string version) => $$"""
        #!/usr/bin/env bash
        # CLM Platform - arnes de activacion de un re-perfilado.
        # Corre el script de mantenimiento que emitio el control plane y deja escrito COMO TERMINO, porque el
        # proceso que lo lanzo -el agente- es justamente el que ese script va a detener y reemplazar.
        #
        # NO lleva `set -e` a proposito: si el script de activacion falla, este arnes tiene que seguir vivo lo justo
        # para escribir el diario. Un arnes que muere con su script deja el peor de los desenlaces -un rollback-
        # sin una sola linea que lo cuente.
        set -uo pipefail
        umask 077

        activation_script={{ShellLiteral(scriptPath)}}
        log_path={{ShellLiteral(Path.Combine(slotDirectory, "activation.log"))}}
        result_path={{ShellLiteral(Path.Combine(slotDirectory, "activation.result.json"))}}
        plugin_profile={{ShellLiteral(pluginProfile)}}
        package_version={{ShellLiteral(version)}}

        # La gracia: el agente contesta la orden DESPUES de que su handler retorne, y el handler ya volvio con esto
        # lanzado. Sin este margen el `systemctl stop` podria llegar antes que la respuesta firmada.
        sleep {{(int)Math.Ceiling(grace.TotalSeconds)}}

        started_at_utc="$(date -u +%Y-%m-%dT%H:%M:%SZ)"
        /usr/bin/env bash "$activation_script" >"$log_path" 2>&1
        exit_code=$?
        finished_at_utc="$(date -u +%Y-%m-%dT%H:%M:%SZ)"

        # El diario se publica con un rename: quien lo lee es un agente que acaba de arrancar despues de un
        # reemplazo de binario, y un archivo a medio escribir se leeria como un desenlace que no ocurrio.
        printf '{"schemaVersion":1,"pluginProfile":"%s","version":"%s","exitCode":%d,"startedAtUtc":"%s","finishedAtUtc":"%s"}' \
          "$plugin_profile" "$package_version" "$exit_code" "$started_at_utc" "$finished_at_utc" \
          >"$result_path.tmp"
        mv -- "$result_path.tmp" "$result_path"
        """;

    /// <summary>Va incrustada en el arnés: una ruta con rareza tiene que ser un dato, no un pedazo de
    /// comando.</summary>
    private static string PowerShellLiteral(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Wraps the value in single quotes, inside which bash expands nothing. Each embedded quote
    /// becomes close-quote, escaped quote, reopen, so it's turns into 'it'\''s'. The PowerShell
    /// counterpart instead doubles the quote, giving 'it''s'.
    /// </summary>
    private static string ShellLiteral(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
