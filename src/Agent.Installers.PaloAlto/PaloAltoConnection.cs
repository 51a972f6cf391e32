/*
 * Holds the device connection settings, which the installer reads from the vault as JSON.
 */
namespace Agent.Installers.PaloAlto;

public sealed record PaloAltoConnection(
    string Host,
    string ApiKey,
    string? Vsys = null,
    string? SslTlsProfile = null,
    string? ManagementCertThumbprint = null);
