namespace Agent.Installers.DigitalOcean;

/// <summary>
/// With no prefix, certificate names start with the site name and a dash.
/// </summary>
public sealed record DigitalOceanConnection(string ApiToken, string? CertificateNamePrefix = null);
