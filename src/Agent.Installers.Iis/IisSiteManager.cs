using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Security;

namespace Agent.Installers.Iis;

/// <summary>
/// Implementación real sobre Windows: el almacén LocalMachine\My y el módulo WebAdministration
/// por powershell.exe. Los valores llegan al script sólo por variables de entorno.
/// </summary>
public sealed class IisSiteManager : IIisBindingEnumerator
{
    /// <summary>
    /// bindingInformation is "ip:port:host"; the last two parts are read from the end so an IPv6
    /// address does not shift them. A binding without a certificate reports an empty hash.
    /// </summary>
    private const string ListScript = """
        $ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'
        Import-Module WebAdministration
        $out = foreach ($site in Get-ChildItem IIS:\Sites) {
            foreach ($b in @($site.Bindings.Collection | Where-Object { $_.protocol -eq 'https' })) {
                $p = $b.bindingInformation.Split(':')
                [pscustomobject]@{ SiteName = $site.Name; Host = $p[-1]; Port = [int]$p[-2]; CertificateHash = [string]$b.certificateHash }
            }
        }
        ConvertTo-Json -InputObject @($out) -Compress
        """;

    /// <summary>
    /// The existing certificate is removed first, then the new one is added; an empty hash leaves
    /// the binding without a certificate.
    /// </summary>
    private const string SetScript = """
        $ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'
        Import-Module WebAdministration
        $b = Get-WebBinding -Name $env:CLM_IIS_SITE -Protocol https | Where-Object {
            $p = $_.bindingInformation.Split(':'); $p[-2] -eq $env:CLM_IIS_PORT -and $p[-1] -eq [string]$env:CLM_IIS_HOST
        } | Select-Object -First 1
        if (-not $b) { throw 'No existe el binding https indicado en el sitio.' }
        if ($b.certificateHash) { $b.RemoveSslCertificate() }
        if ($env:CLM_IIS_HASH) { $b.AddSslCertificate($env:CLM_IIS_HASH, 'My') }
        """;

    /// <summary>Importa el PFX en LocalMachine\My (clave persistida en el almacén de máquina) y devuelve su thumbprint.</summary>
    public string ImportPfx(byte[] pfxBytes, string password)
    {
        EnsureWindows();
        using X509Certificate2 cert = X509CertificateLoader.LoadPkcs12(pfxBytes, password,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        return cert.Thumbprint;
    }

    public async Task<IReadOnlyList<IisHttpsBinding>> ListHttpsBindingsAsync(CancellationToken ct)
    {
        var json = await RunAsync(ListScript, new Dictionary<string, string>(), ct);
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.EnumerateArray().Select(e => new IisHttpsBinding(
            e.GetProperty("SiteName").GetString() ?? "",
            e.GetProperty("Host").GetString() ?? "",
            e.GetProperty("Port").GetInt32(),
            e.GetProperty("CertificateHash").GetString() is { Length: > 0 } hash ? hash : null)).ToList();
    }

    public Task SetBindingCertificateAsync(IisHttpsBinding binding, string? certificateHash, CancellationToken ct) =>
        RunAsync(SetScript, new Dictionary<string, string>
        {
            ["CLM_IIS_SITE"] = binding.SiteName,
            ["CLM_IIS_HOST"] = binding.Host,
            ["CLM_IIS_PORT"] = binding.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["CLM_IIS_HASH"] = certificateHash ?? "",
        }, ct);

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);

    /// <summary>
    /// The script travels as -EncodedCommand so it runs as one block and its first terminating
    /// error ends it with a non-zero exit code; the values reach it only through the child's
    /// environment.
    /// </summary>
    private static async Task<string> RunAsync(string script, Dictionary<string, string> env, CancellationToken ct)
    {
        EnsureWindows();
        var psi = new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var (name, value) in env) psi.Environment[name] = value;

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar powershell.exe.");
        var stdout = proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"WebAdministration falló (código {proc.ExitCode}): {(await stderr).Trim()}");
        return (await stdout).Trim();
    }

    private static void EnsureWindows()
    {
        // Throws on other platforms before any store or PowerShell call is made.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("La gestión de bindings de IIS requiere un agente Windows.");
    }
}
