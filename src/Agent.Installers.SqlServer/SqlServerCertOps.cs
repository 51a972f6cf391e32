using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Microsoft.Win32;
using ControlPlane.Core.Security;

namespace Agent.Installers.SqlServer;

/// <summary>Abstracción de operaciones sobre certificados de SQL Server.</summary>
public interface ISqlServerCertOps
{
    string ImportPfx(byte[] pfxBytes, string password);
    string? ReadCertificateThumbprint(string instanceRegistryKey);
    void WriteCertificateThumbprint(string instanceRegistryKey, string thumbprintLowerHex);
    bool TryGrantPrivateKeyRead(string storeThumbprint, string serviceName);
    Task RestartServiceAsync(string serviceName, CancellationToken ct);
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

/// <summary>Implementación real de operaciones de certificado para SQL Server sobre Windows.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SqlServerCertOps : ISqlServerCertOps
{
    private const string SqlServerRoot = @"SOFTWARE\Microsoft\Microsoft SQL Server";

    /// <summary>Importa el PFX en LocalMachine\My (clave persistida en el almacén de máquina) y devuelve su thumbprint.</summary>
    public string ImportPfx(byte[] pfxBytes, string password)
    {
        using X509Certificate2 cert = new(pfxBytes, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

        // The key flags above put the private key in the machine key store and keep it after this
        // object is disposed, so the entry added to LocalMachine\My keeps its key.
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        // Thumbprint is uppercase hex, and callers normalise it before writing it to the registry.
        return cert.Thumbprint!;
    }

    public string? ReadCertificateThumbprint(string instanceRegistryKey)
    {
        EnsureWindows();
        // instanceRegistryKey is the instance folder name under the SQL Server root in HKLM.
        var path = $@"{SqlServerRoot}\{instanceRegistryKey}\MSSQLServer\SuperSocketNetLib";
        using var key = Registry.LocalMachine.OpenSubKey(path);
        var value = key?.GetValue("Certificate") as string;
        // An empty or whitespace value counts as no certificate configured and yields null.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public void WriteCertificateThumbprint(string instanceRegistryKey, string thumbprintLowerHex)
    {
        EnsureWindows();
        var path = $@"{SqlServerRoot}\{instanceRegistryKey}\MSSQLServer\SuperSocketNetLib";
        // Creates the key when it is missing. It throws only when neither open nor create returns
        // a key.
        using var key = Registry.LocalMachine.OpenSubKey(path, writable: true)
            ?? Registry.LocalMachine.CreateSubKey(path, writable: true)
            ?? throw new InvalidOperationException($"No se pudo abrir la clave de registro SQL: {path}");
        key.SetValue("Certificate", thumbprintLowerHex, RegistryValueKind.String);
    }

    public bool TryGrantPrivateKeyRead(string storeThumbprint, string serviceName)
    {
        EnsureWindows();
        // el permiso de lectura de la clave privada para la cuenta del servicio no se concede aquí
        _ = ResolveServiceAccount(serviceName);
        return false;
    }

    private static string? ResolveServiceAccount(string serviceName)
    {
        var servicePath = $@"SYSTEM\CurrentControlSet\Services\{serviceName}";
        using var key = Registry.LocalMachine.OpenSubKey(servicePath);
        return key?.GetValue("ObjectName") as string;
    }

    public async Task RestartServiceAsync(string serviceName, CancellationToken ct)
    {
        EnsureWindows();
        using var controller = new ServiceController(serviceName);
        var status = controller.Status;
        // Stop is skipped when the service is already stopped or stopping, since stopping a
        // stopped service throws; a stopping service is still waited for before Start.
        if (status != ServiceControllerStatus.Stopped)
        {
            if (status != ServiceControllerStatus.StopPending)
                controller.Stop();
            await WaitForStatusAsync(controller, ServiceControllerStatus.Stopped, ct);
        }
        controller.Start();
        await WaitForStatusAsync(controller, ServiceControllerStatus.Running, ct);
    }

    /// <summary>
    /// Polls every 500 ms with no upper bound. It returns only on the target status, or throws when
    /// ct is cancelled.
    /// </summary>
    private static async Task WaitForStatusAsync(ServiceController sc, ServiceControllerStatus target, CancellationToken ct)
    {
        while (true)
        {
            sc.Refresh();
            if (sc.Status == target) return;
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
        }
    }

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        // Reusa el sondeo TLS del Core (no reimplementar).
        return ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
    }

    private static void EnsureWindows()
    {
        // Throws on other platforms before any registry or service call is made.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("La gestión de certificados de SQL Server requiere un agente Windows.");
    }
}
