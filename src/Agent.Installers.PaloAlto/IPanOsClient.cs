/*
 * Declares the PAN-OS operations used by the installer. Five take a PaloAltoConnection: reading
 * and setting a profile's certificate, importing a certificate with its key, committing, and
 * testing the connection.
 */
namespace Agent.Installers.PaloAlto;

public interface IPanOsClient
{
    Task<string?> GetProfileCertificateNameAsync(PaloAltoConnection conn, string profileName, CancellationToken ct);
    Task ImportCertificateAsync(PaloAltoConnection conn, string certName, string certPem, string privateKeyPem, CancellationToken ct);
    Task SetProfileCertificateAsync(PaloAltoConnection conn, string profileName, string certName, CancellationToken ct);
    Task CommitAsync(PaloAltoConnection conn, CancellationToken ct);
    Task TestConnectionAsync(PaloAltoConnection conn, CancellationToken ct);
    /// <summary>
    /// Takes a host and port instead of a connection, so it checks the certificate the target
    /// endpoint actually serves.
    /// </summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
