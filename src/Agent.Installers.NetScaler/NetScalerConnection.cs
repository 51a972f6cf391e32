/*
 * Carries one appliance's management host, login credentials and optional management-certificate
 * thumbprint.
 */
namespace Agent.Installers.NetScaler;

public sealed record NetScalerConnection(
    string Host,
    string Username,
    string Password,
    string? ManagementCertThumbprint = null);
