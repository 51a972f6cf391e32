using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Agent.Diagnostics;

/// <summary>
/// Adónde van los registros del agente en disco.
/// </summary>
public sealed record AgentFileLogOptions(string Directory)
{
    /// <summary>Cuántos ficheros de registro se conservan.</summary>
    public int RetainedFiles { get; init; } = 10;

    /// <summary>Un directorio <c>logs</c> al lado del directorio del vault.</summary>
    /// <param name="vaultDirectory">El directorio donde vive la configuración en ejecución.</param>
    public static AgentFileLogOptions BesideState(string vaultDirectory) =>
        new(Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(vaultDirectory)) ?? AppContext.BaseDirectory,
            "logs"));
}

/// <summary>
/// Registros del agente en fichero, uno por día.
///
/// <para>
/// <b>Rotar por día, no por tamaño.</b> El nombre del fichero cambia al cambiar el día, y los más viejos
/// se borran hasta quedar <see cref="AgentFileLogOptions.RetainedFiles"/>: ni un fichero que crece sin fin
/// ni uno que se abre entre mensajes.
/// </para>
/// </summary>
public sealed class AgentFileLog(AgentFileLogOptions options, Func<DateTimeOffset> clock) : IDisposable
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: true);

    /// <summary>
    /// Only files with exactly this name shape are pruned. The fixed-width date makes ordinal name
    /// order the same as date order.
    /// </summary>
    private static readonly Regex Mine =
        new(@"^clm-agent-\d{8}\.log$", RegexOptions.Compiled);

    private readonly object gate = new();
    private string? currentPath;

    /// <summary>Añade un mensaje al fichero del día.</summary>
    /// <param name="level">La importancia, que el fichero del día lleva abreviada en lugar de con su nombre entero.</param>
    /// <param name="category">El origen —la clase que ha hablado—, que es lo que permite discriminar en qué ha pasado lo que ha pasado.</param>
    /// <param name="message">Lo que se cuenta.</param>
    /// <param name="error">La causa, si la hay.</param>
    public void Write(LogLevel level, string category, string message, Exception? error = null)
    {
        // One instant both stamps the line and picks the file, so a message near midnight always
        // lands in the file of its own day. Days follow the clock's offset, and AddAgentFileLog
        // passes UTC.
        var now = clock();
        // Una línea por mensaje, con la causa debajo.
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff}Z {Abbreviate(level)} {category} {message}{Environment.NewLine}"
            + (error is null ? string.Empty : error + Environment.NewLine);
        var path = PathFor(now);

        // The lock serialises loggers of every category writing to the same file. It also keeps
        // pruning from overlapping an append within this process.
        lock (gate)
        {
            try
            {
                // Called on every write, so a log directory deleted while running comes back.
                Directory.CreateDirectory(options.Directory);
                File.AppendAllText(path, line, Utf8);

                // currentPath starts null. Pruning therefore runs on the first write after start
                // and then once per day change, not once per message.
                if (!string.Equals(path, currentPath, StringComparison.Ordinal))
                {
                    // This is set before pruning, so a prune that fails is not retried until the
                    // next day change.
                    currentPath = path;
                    Prune();
                }
            }
            catch (Exception writeFailure) when (writeFailure is IOException or UnauthorizedAccessException
                or NotSupportedException or ArgumentException)
            {
                // No hay a dónde mandar el error de escribir los registros. El plan sigue.
            }
        }
    }

    /// <summary>
    /// Files are sorted newest first and Skip keeps RetainedFiles of them. With 12 matching files
    /// and the default of 10, the two oldest are deleted.
    /// </summary>
    private void Prune()
    {
        // Sólo los <I>nuestros</I>: el directorio es donde hemos resuelto ponernos, pero no es
        // nuestro.
        foreach (var file in new DirectoryInfo(options.Directory).EnumerateFiles()
            .Where(file => Mine.IsMatch(file.Name))
            .OrderByDescending(file => file.Name, StringComparer.Ordinal)
            .Skip(options.RetainedFiles))
        {
            file.Delete();
        }
    }

    private string PathFor(DateTimeOffset now) =>
        Path.Combine(options.Directory, $"clm-agent-{now:yyyyMMdd}.log");

    private static string Abbreviate(LogLevel level) => level switch
    {
        LogLevel.Trace => "trce",
        LogLevel.Debug => "dbug",
        LogLevel.Information => "info",
        LogLevel.Warning => "warn",
        LogLevel.Error => "fail",
        LogLevel.Critical => "crit",
        _ => "none",
    };

    /// No hay nada que soltar: los ficheros se escriben uno a uno, sin mantenerlos abiertos.
    public void Dispose()
    {
    }
}

/// <summary>El registrador que abre <see cref="AgentFileLog"/>.</summary>
public sealed class AgentFileLoggerProvider(AgentFileLog log) : ILoggerProvider
{
    /// <inheritdoc/>
    public ILogger CreateLogger(string categoryName) => new AgentFileLogger(log, categoryName);

    /// <summary>No queda nada que soltar: los ficheros se escriben uno a uno, sin mantenerlos abiertos.</summary>
    public void Dispose() => log.Dispose();

    private sealed class AgentFileLogger(AgentFileLog log, string category) : ILogger
    {
        // Sin ámbitos.
        public IDisposable? BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Every level except None is accepted; filtering is left to the logging configuration.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        /// <summary>
        /// The exception goes to the formatter and also to Write, which prints it on the lines
        /// below the message.
        /// </summary>
        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter) =>
            log.Write(logLevel, category, formatter(state, exception), exception);
    }
}

/// <summary>Conecta la clase de fichero al ensamblado de registro.</summary>
public static class AgentFileLogBuilderExtensions
{
    /// <summary>Añade el registro a fichero del agente.</summary>
    public static ILoggingBuilder AddAgentFileLog(this ILoggingBuilder builder, AgentFileLogOptions options) =>
        builder.AddProvider(new AgentFileLoggerProvider(new AgentFileLog(options, () => DateTimeOffset.UtcNow)));
}
