namespace Agent.Installers.Iis;

/// <summary>
/// One https binding of an IIS site. An empty Host answers every hostname on the port.
/// CertificateHash is the store thumbprint (SHA-1 hex) of the bound certificate, null when none.
/// </summary>
public sealed record IisHttpsBinding(string SiteName, string Host, int Port, string? CertificateHash);

/// <summary>Operaciones de IIS que usa el instalador: almacén de máquina, bindings https y sondeo TLS.</summary>
public interface IIisBindingEnumerator
{
    /// <summary>Imports the PFX into LocalMachine\My and returns its store thumbprint.</summary>
    string ImportPfx(byte[] pfxBytes, string password);
    /// <summary>Every https binding of every site, with the certificate hash each one holds.</summary>
    Task<IReadOnlyList<IisHttpsBinding>> ListHttpsBindingsAsync(CancellationToken ct);
    /// <summary>Binds the certificate with this store thumbprint to the binding; null leaves it without one.</summary>
    Task SetBindingCertificateAsync(IisHttpsBinding binding, string? certificateHash, CancellationToken ct);
    /// <summary>SHA-256 of the certificate served at host:port; null when none is presented.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
