namespace Agent;

/// <summary>Ruta del archivo de configuración del runtime del proceso.</summary>
public sealed record AgentRuntimeConfigurationLocation(string Path);
