namespace ControlPlane.Core.Contracts;

/// <summary>
/// Un VirtualHost DECLARADO en la configuración, identificado por (hostname, puerto), con sus
/// aliases y el archivo de configuración que lo declara.
/// </summary>
public sealed record DiscoveredVirtualHost(
    string Name,
    int Port,
    IReadOnlyList<string> Aliases,
    string ConfigFile);

/// <summary>
/// DTO de descubrimiento ESCALAR que el ADAPTADOR construye y entrega a la máquina para EXTRAER
/// el catálogo: versión del producto (opaca, nula por ausencia), rutas de configuración y
/// VirtualHosts declarados.
/// </summary>
public sealed record DiscoveryReport(
    string? ProductVersion,
    IReadOnlyList<string> ConfigPaths,
    IReadOnlyList<DiscoveredVirtualHost> VirtualHosts);

/// <summary>
/// Consulta acotada a UN endpoint de destino: (Hostname, Port).
/// </summary>
public sealed record TargetEndpointQuery(string Hostname, int Port);
