/*
 * These are the device operations the IOS installer needs: a PKCS#12 import into a trustpoint, a
 * served-thumbprint lookup and a connection test.
 */
namespace Agent.Installers.Cisco;

public interface ICiscoIosNetconfClient
{
    Task ImportPkcs12Async(CiscoIosConnection conn, string trustpoint, string pkcs12Base64, string passphrase, CancellationToken ct);
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
    Task TestConnectionAsync(CiscoIosConnection conn, CancellationToken ct);
}
