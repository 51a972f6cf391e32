using System.Diagnostics;
using System.Text;
using ControlPlane.Core.Security;

namespace Agent.Installers.Exchange;

/// <summary>Operaciones del shell de Exchange que usa el instalador, más el sondeo TLS.</summary>
public interface IExchangePowerShellOps
{
    /// <summary>Import-ExchangeCertificate of the PFX; returns the certificate's store thumbprint.</summary>
    Task<string> ImportCertificateAsync(ExchangeConnection conn, byte[] pfxBytes, string password, CancellationToken ct);
    /// <summary>Enable-ExchangeCertificate of that thumbprint on the connection's services.</summary>
    Task EnableCertificateAsync(ExchangeConnection conn, string thumbprint, CancellationToken ct);
    /// <summary>Store thumbprint of the certificate enabled on all of the connection's services; null when none is.</summary>
    Task<string?> GetEnabledThumbprintAsync(ExchangeConnection conn, CancellationToken ct);
    /// <summary>SHA-256 of the certificate served at host:port; null when none is presented.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

/// <summary>
/// Implementación real sobre Windows: el shell de Exchange por powershell.exe. Los valores llegan
/// al script sólo por variables de entorno, nunca dentro de su texto.
/// </summary>
public sealed class ExchangePowerShellOps : IExchangePowerShellOps
{
    /// <summary>
    /// Loads the Exchange cmdlets (the connection's own command when it has one) and splits the
    /// services, which arrive comma-separated.
    /// </summary>
    private const string Prelude = """
        $ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'
        if ($env:CLM_EX_SNAPIN) { Invoke-Expression $env:CLM_EX_SNAPIN } else { Add-PSSnapin Microsoft.Exchange.Management.PowerShell.SnapIn }
        $services = $env:CLM_EX_SERVICES -split ','

        """;

    private const string ImportScript = Prelude + """
        $pass = ConvertTo-SecureString $env:CLM_EX_PFX_PASS -AsPlainText -Force
        (Import-ExchangeCertificate -FileData ([Convert]::FromBase64String($env:CLM_EX_PFX)) -Password $pass).Thumbprint
        """;

    /// <summary>-Force answers the prompt to replace the default SMTP certificate.</summary>
    private const string EnableScript = Prelude + """
        Enable-ExchangeCertificate -Thumbprint $env:CLM_EX_THUMB -Services $services -Force
        """;

    /// <summary>Services prints as "IMAP, POP, IIS, SMTP"; the newest certificate holding every service wins.</summary>
    private const string GetScript = Prelude + """
        $c = Get-ExchangeCertificate | Where-Object {
            $have = ([string]$_.Services) -split ',\s*'; -not ($services | Where-Object { $have -notcontains $_ })
        } | Sort-Object NotAfter -Descending | Select-Object -First 1
        if ($c) { $c.Thumbprint }
        """;

    public async Task<string> ImportCertificateAsync(ExchangeConnection conn, byte[] pfxBytes, string password, CancellationToken ct)
    {
        var env = Env(conn);
        env["CLM_EX_PFX"] = Convert.ToBase64String(pfxBytes);
        env["CLM_EX_PFX_PASS"] = password;
        var thumbprint = await RunAsync(ImportScript, env, ct);
        return thumbprint.Length > 0 ? thumbprint
            : throw new InvalidOperationException("Import-ExchangeCertificate no devolvió un thumbprint.");
    }

    public Task EnableCertificateAsync(ExchangeConnection conn, string thumbprint, CancellationToken ct)
    {
        var env = Env(conn);
        env["CLM_EX_THUMB"] = thumbprint;
        return RunAsync(EnableScript, env, ct);
    }

    public async Task<string?> GetEnabledThumbprintAsync(ExchangeConnection conn, CancellationToken ct)
    {
        var thumbprint = await RunAsync(GetScript, Env(conn), ct);
        return thumbprint.Length > 0 ? thumbprint : null;
    }

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);

    private static Dictionary<string, string> Env(ExchangeConnection conn) => new()
    {
        ["CLM_EX_SNAPIN"] = conn.SnapInLoadCommand ?? "",
        ["CLM_EX_SERVICES"] = string.Join(',', conn.Services.Select(s => s.Trim()).Where(s => s.Length > 0)),
    };

    /// <summary>
    /// The script travels as -EncodedCommand so it runs as one block and its first terminating
    /// error ends it with a non-zero exit code; the values reach it only through the child's
    /// environment.
    /// </summary>
    private static async Task<string> RunAsync(string script, Dictionary<string, string> env, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("La gestión de certificados de Exchange requiere un agente Windows.");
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
            throw new InvalidOperationException($"El shell de Exchange falló (código {proc.ExitCode}): {(await stderr).Trim()}");
        return (await stdout).Trim();
    }
}
