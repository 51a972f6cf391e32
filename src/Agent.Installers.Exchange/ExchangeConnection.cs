namespace Agent.Installers.Exchange;

/// <summary>
/// Datos del target Exchange almacenados en el vault (exchange-conn:{SiteName}): los servicios
/// sobre los que se habilita el certificado y, opcionalmente, el comando que carga el snap-in.
/// </summary>
public sealed record ExchangeConnection(IReadOnlyList<string> Services, string? SnapInLoadCommand);
