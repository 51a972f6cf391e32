/*
 * Installs a certificate and private key into a local Oracle wallet with the orapki tool, runs a
 * configured shell reload command, and checks the certificate served on a host and port by its
 * thumbprint. OracleWalletTargetInstaller reads per-site connection settings as JSON from the
 * vault and hands file, process and probe work to IOracleWalletOps, so tests can replace that
 * work. BackupAsync copies the wallet files to ".clmbak" siblings and records the thumbprint being
 * served. InstallAsync builds a PKCS12 protected by a random password and imports it.
 * RollbackAsync depends on those ".clmbak" copies, restoring them before it reloads.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Oracle;

/// <summary>Conexión Oracle local: wallet activo + contraseña + reload.</summary>
public sealed record OracleWalletConnection(
    string WalletPath, string WalletPasswordRef, string ReloadCommand);

/// <summary>
/// Operaciones de wallet (orapki / cwallet.sso) y reload aislables para test. El
/// reemplazo del wallet usa orapki.
/// </summary>
public interface IOracleWalletOps
{
    /// <summary>
    /// Both methods act on the same ".clmbak" files, so a restore brings back exactly the state
    /// captured by the last backup, including files that were absent then.
    /// </summary>
    void BackupWallet(string walletPath);
    void RestoreWallet(string walletPath);

    /// <summary>Reemplaza cwallet.sso+ewallet.p12 con orapki (contraseña por stdin, nunca argv).</summary>
    Task ImportPkcs12Async(
        OracleWalletConnection conn, string walletPassword, byte[] pkcs12, string pkcs12Password,
        CancellationToken ct);

    Task RunReloadAsync(string command, CancellationToken ct);

    /// <summary>Thumbprint leaf servido para verificar que el reload aplicó.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

/// <summary>Implementación real de las operaciones de wallet con orapki y shell local.</summary>
public sealed class OracleWalletOps : IOracleWalletOps
{
    /// <summary>
    /// Both wallet files are backed up and restored as one set, so they are never mixed between
    /// states.
    /// </summary>
    private static readonly string[] WalletFiles = ["cwallet.sso", "ewallet.p12"];

    public void BackupWallet(string walletPath)
    {
        foreach (var file in WalletFiles)
        {
            var path = Path.Combine(walletPath, file);
            var backup = path + ".clmbak";
            // When a wallet file is missing, its stale backup is removed, so the backup records
            // that absence.
            if (File.Exists(path)) File.Copy(path, backup, overwrite: true);
            else if (File.Exists(backup)) File.Delete(backup);
        }
    }

    public void RestoreWallet(string walletPath)
    {
        foreach (var file in WalletFiles)
        {
            var path = Path.Combine(walletPath, file);
            var backup = path + ".clmbak";
            // For example, if ewallet.p12 did not exist at backup time, it has no backup now, so
            // the current ewallet.p12 is deleted and the wallet goes back to having none.
            if (File.Exists(backup)) File.Copy(backup, path, overwrite: true);
            else if (File.Exists(path)) File.Delete(path);
        }
    }

    public async Task ImportPkcs12Async(
        OracleWalletConnection conn, string walletPassword, byte[] pkcs12, string pkcs12Password,
        CancellationToken ct)
    {
        // The GUID in "N" format (32 hex digits) gives each import its own temp file name, so
        // concurrent imports do not clash.
        var temp = Path.Combine(Path.GetTempPath(), $"clm-orapki-{Guid.NewGuid():N}.p12");
        try
        {
            WriteRestricted(temp, pkcs12);
            var psi = new ProcessStartInfo
            {
                FileName = "orapki",
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("wallet");
            psi.ArgumentList.Add("import_pkcs12");
            psi.ArgumentList.Add("-wallet");
            psi.ArgumentList.Add(conn.WalletPath);
            psi.ArgumentList.Add("-pkcs12file");
            psi.ArgumentList.Add(temp);
            psi.ArgumentList.Add("-nologo");

            using var p = Process.Start(psi) ?? throw new InvalidOperationException("no se pudo iniciar orapki");
            // Both passwords go on stdin, one per line with the wallet password first, so neither
            // appears in the process arguments.
            await p.StandardInput.WriteLineAsync(walletPassword);
            await p.StandardInput.WriteLineAsync(pkcs12Password);
            await p.StandardInput.FlushAsync(ct);
            // Closing stdin sends end-of-input, so orapki does not keep waiting for more input.
            p.StandardInput.Close();
            // Stderr is kept for the failure message; stdout is read only to drain it and then
            // discarded.
            var stderr = await p.StandardError.ReadToEndAsync(ct);
            await p.StandardOutput.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            if (p.ExitCode != 0)
                throw new InvalidOperationException($"orapki import_pkcs12 terminó con código {p.ExitCode}: {stderr}");
        }
        finally
        {
            // The temp PKCS12 holds key material and is deleted whether the import succeeds, fails
            // or is cancelled.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public async Task RunReloadAsync(string command, CancellationToken ct)
    {
        // The command runs through cmd.exe /c or /bin/sh -c, so ReloadCommand may use shell syntax
        // such as pipes. Only stderr is captured, and it goes into the error on a nonzero exit.
        var psi = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh",
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
        psi.ArgumentList.Add(command);

        using var p = Process.Start(psi)
                      ?? throw new InvalidOperationException("no se pudo iniciar el reload: " + command);
        var stderr = await p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"reload '{command}' terminó con código {p.ExitCode}: {stderr}");
    }

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);

    /// <summary>
    /// Writes the temp PKCS12 that orapki reads by path.
    /// </summary>
    private static void WriteRestricted(string path, byte[] content)
    {
        if (!OperatingSystem.IsWindows())
        {
            // A new file is created owner read/write only, and an existing one is narrowed to that
            // before any key bytes are written.
            using var fs = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            fs.Write(content);
        }
        else
        {
            // On Windows the file gets the default permissions of the temp directory.
            File.WriteAllBytes(path, content);
        }
    }
}

/// <summary>Instalador/verificador/tester Oracle (wallet).</summary>
public sealed class OracleWalletTargetInstaller : ITargetInstaller, IConnectionTester
{
    /// <summary>
    /// Case-insensitive matching lets JSON keys such as "walletPath" bind to the record's
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private IOracleWalletOps ops;
    private IPluginVault vault;

    public OracleWalletTargetInstaller(IOracleWalletOps ops, IPluginVault vault)
    {
        this.ops = ops;
        this.vault = vault;
    }

    public string TargetType => "Oracle";

    /// <summary>
    /// Reads the vault entry "oracle-conn:" plus the site name; for site "db1" that is
    /// "oracle-conn:db1". A JSON value of null causes a throw instead of returning null.
    /// </summary>
    private async Task<OracleWalletConnection> ConnAsync(string siteName, CancellationToken ct) =>
        JsonSerializer.Deserialize<OracleWalletConnection>(
            await vault.Lease.ReadAsync("oracle-conn:" + siteName, ct), JsonOpts)
        ?? throw new InvalidOperationException("Conexión Oracle inválida en el vault.");

    /// <summary>
    /// An empty or null reference yields an empty password without reading the vault.
    /// </summary>
    private async Task<string> WalletPasswordAsync(OracleWalletConnection conn, CancellationToken ct) =>
        string.IsNullOrEmpty(conn.WalletPasswordRef)
            ? ""
            : await vault.Lease.ReadAsync(conn.WalletPasswordRef, ct);

    /// <summary>
    /// The thumbprint is read before the wallet files are copied, so it reflects what was served
    /// before any change; it may be null.
    /// </summary>
    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var prev = await ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        ops.BackupWallet(conn.WalletPath);
        return new("oracle:" + b.SiteName, prev);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPem = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        var walletPassword = await WalletPasswordAsync(conn, ct);

        // The leaf is paired with its private key, and any chain certificates are added after it
        // so all of them go into one PKCS12.
        using var leaf = X509Certificate2.CreateFromPem(material.CertificatePem, keyPem);
        var collection = new X509Certificate2Collection { leaf };
        if (!string.IsNullOrEmpty(material.ChainPem)) collection.ImportFromPem(material.ChainPem);
        // 24 random bytes become a 48-character hex password that exists only for this export and
        // reaches orapki over stdin.
        var pfxPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var pkcs12 = collection.Export(X509ContentType.Pfx, pfxPassword)
                     ?? throw new InvalidOperationException("No se pudo exportar el PKCS12 de la identidad.");
        await ops.ImportPkcs12Async(conn, walletPassword, pkcs12, pfxPassword, ct);
    }

    /// <summary>
    /// The connection is read from the vault again on each call, so the latest ReloadCommand is
    /// used.
    /// </summary>
    public async Task ReloadAsync(TargetBinding b, CancellationToken ct) =>
        await ops.RunReloadAsync((await ConnAsync(b.SiteName, ct)).ReloadCommand, ct);

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var thumb = await ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // A null thumbprint never matches. The comparison ignores case, so "AB12" matches "ab12".
        var ok = thumb is not null &&
                 string.Equals(thumb, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        // On a mismatch the detail shows both values, such as "served=AB.. expected=CD..".
        return new(ok, thumb, ok ? null : "served=" + thumb + " expected=" + expected.Sha256Thumbprint);
    }

    /// <summary>
    /// The wallet files are restored before the reload runs, so the reload picks up the restored
    /// wallet.
    /// </summary>
    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        ops.RestoreWallet(conn.WalletPath);
        await ops.RunReloadAsync(conn.ReloadCommand, ct);
    }

    /// <summary>
    /// Tests in two stages, configuration first and then the TLS endpoint, and never runs a reload.
    /// Cancellation propagates, while other exceptions become failed results.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(
        ConnectionTestTarget target, CancellationToken ct)
    {
        try { await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The result does not include the exception message, so details of the vault entry
            // stay out of it.
            return new(false, "No hay configuración local disponible para este destino.");
        }

        try
        {
            var thumb = await ops.GetServedThumbprintAsync(target.Hostname, target.Port, ct);
            return thumb is null
                ? new(false, "El endpoint TLS no presentó un certificado.")
                : new(true, "Configuración local y endpoint TLS accesibles; no se ejecutó reload.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type name is reported, such as SocketException.
            return new(false, $"La prueba TLS local falló ({ex.GetType().Name}).");
        }
    }
}
