using System;
using System.Collections.Generic;
using System.Reflection;

namespace Agent;

/// <summary>
/// Identifica esta construcción del agente: qué perfil se compiló, qué versión y
/// qué destinos sabe instalar.
///
/// <para>El historial de despliegues muestra desde qué agente se ejecutó cada uno.</para>
/// </summary>
public static class AgentPluginCatalog
{
    /// <summary>
    /// Perfil con el que se compiló el agente.
    /// </summary>
    public static string Profile => "full";

    /// <summary>
    /// Versión del informe: el <c>InformationalVersion</c> con el sufijo de
    /// control de código fuente del compilador (<c>+sha</c>) recortado, o
    /// <c>unknown</c> si falta.
    /// </summary>
    public static string Version
    {
        // The attribute is read on every access, so the value is never cached; callers that log it
        // repeatedly pay the reflection lookup each time.
        get
        {
            var value = typeof(AgentPluginCatalog).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // A missing attribute and a blank one both report "unknown", so the report never
            // carries an empty version.
            if (string.IsNullOrWhiteSpace(value)) return "unknown";
            // Ordinal search for the first '+': "1.4.2+abc123" reports "1.4.2", and a value
            // without '+' is returned whole.
            var plus = value.IndexOf('+', StringComparison.Ordinal);
            return plus >= 0 ? value[..plus] : value;
        }
    }

    /// <summary>Línea de versión para el arranque del servicio.</summary>
    public static string Describe() =>
        $"profile={Profile}{Environment.NewLine}" +
        $"version={Version}{Environment.NewLine}" +
        $"targetTypes={string.Join(',', TargetTypes)}";

    /// <summary>
    /// Destinos que el agente sabe instalar. Viajan en el informe para que el
    /// control plane asigne a cada destino un agente capaz de atenderlo.
    /// </summary>
    public static IReadOnlyList<string> TargetTypes { get; } = new[]
    {
        "IIS", "Apache", "Nginx", "HAProxy", "F5-BIGIP", "NetScaler",
        "Cisco-ASA", "Cisco-IOS", "Tomcat", "Generic", "SqlServer", "Exchange",
        "AWS-ACM", "DigitalOcean", "Kubernetes", "PaloAlto", "Oracle",
    };
}
