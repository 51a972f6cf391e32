using ControlPlane.Core.Security;

namespace Agent.Installers.Cisco;

public interface ICiscoSshClient
{
    /// <summary>
    /// Instala el certificado (PKCS#12) como un trustpoint propio,
    /// por una sesión SSH cuya clave de host queda verificada contra <see cref="CiscoConnection.HostKeyFingerprint"/>.
    /// </summary>
    Task ImportPkcs12Async(CiscoConnection conn, string trustpoint, string pkcs12Base64, string passphrase, CancellationToken ct);
    /// <summary>
    /// Installers treat a null result as a failed verification.
    /// </summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
    /// <summary>
    /// Failure is signalled by throwing; the tester reports the exception message.
    /// </summary>
    Task TestConnectionAsync(CiscoConnection conn, CancellationToken ct);
}
