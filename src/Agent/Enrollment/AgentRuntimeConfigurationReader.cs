/*
 * Reads the runtime configuration and decides whether its Transport section may be used. If the
 * file is missing, unparseable or fails policy, it falls back to default transport options, which
 * the log messages call DirectMtls. UsableTransport logs read and policy failures and returns
 * null. ReadTransport lets them propagate. ForEpisode applies the outcome to startup options, and
 * CanBeLoadedByTheHost runs the full options validator and reports a bool.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Agent.Enrollment;

public static class AgentRuntimeConfigurationReader
{
    /// <summary>
    /// Only these three exception types count as an unreadable file; any other exception passes
    /// through the callers' catch filters.
    /// </summary>
    public static bool IsUnreadable(Exception error) => error is InvalidDataException or FormatException or InvalidOperationException;

    public static AgentTransportOptions? UsableTransport(string runtimeConfigurationPath, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // A missing file returns null without logging, unlike a broken one.
        if (!File.Exists(runtimeConfigurationPath)) return null;
        AgentTransportOptions configured;
        try { configured = ReadTransport(runtimeConfigurationPath); }
        catch (Exception error) when (IsUnreadable(error))
        {
            logger.LogError(error, "El {Archivo} no se puede leer; el Satellite sale por DirectMtls hasta que se reescriba.", runtimeConfigurationPath);
            return null;
        }
        var problem = AgentTransportPolicy.FirstProblem(configured);
        if (problem is not null)
            logger.LogError("El Transport del {Archivo} no es utilizable ({Codigo}: {Motivo}); el Satellite sale por DirectMtls.",
                runtimeConfigurationPath, problem.Code, problem.Message);
        // A policy problem is logged but not thrown, and the null makes ForEpisode substitute
        // empty transport options.
        return problem is null ? configured : null;
    }

    public static AgentOptions ForEpisode(AgentOptions startup, string runtimeConfigurationPath, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(startup);
        return startup.WithTransport(
            UsableTransport(runtimeConfigurationPath, logger) ?? new AgentTransportOptions());
    }

    public static AgentTransportOptions ReadTransport(string runtimeConfigurationPath)
    {
        if (!File.Exists(runtimeConfigurationPath)) return new AgentTransportOptions();
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(runtimeConfigurationPath, optional: true, reloadOnChange: false)
            .Build();
        // If the Agent or Transport section is absent, Get yields null and a default options
        // object is returned.
        return configuration.GetSection("Agent").GetSection(nameof(AgentOptions.Transport)).Get<AgentTransportOptions>()
            ?? new AgentTransportOptions();
    }

    public static bool CanBeLoadedByTheHost(string runtimeConfigurationPath)
    {
        try
        {
            // A missing file or a missing Agent section validates a default AgentOptions, so the
            // result then depends on what the validator accepts for defaults.
            AgentOptionsValidator.Validate(
                new ConfigurationBuilder()
                    .AddJsonFile(runtimeConfigurationPath, optional: true, reloadOnChange: false)
                    .Build()
                    .GetSection("Agent")
                    .Get<AgentOptions>()
                ?? new AgentOptions());
            return true;
        }
        catch (Exception error) when (IsUnreadable(error)) { return false; }
    }
}
