namespace Agent.Installers.DigitalOcean;

/// <summary>
/// With no prefix, certificate names start with the site name and a dash. Without ApiBaseUrl the client
/// calls the public API address.
/// </summary>
public sealed record DigitalOceanConnection(string ApiToken, string? CertificateNamePrefix = null, string? ApiBaseUrl = null);
