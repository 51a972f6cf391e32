/*
 * Installs a PEM certificate and key for a SQL Server instance on Windows, with every registry,
 * certificate store, service and TLS action going through ops. Each binding operation first loads
 * the instance registry key and service name from the vault entry named after the site.
 * BackupAsync records the current registry thumbprint in a prefixed reference that RollbackAsync
 * later parses to restore it. InstallAsync imports the certificate and points the registry at it,
 * while ReloadAsync and RollbackAsync restart the service for the change to take effect.
 */
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.SqlServer;

/// <summary>
/// Instalador para SQL Server (plugin-sqlserver). Lee de la store de secretos del Agente las
/// entradas <c>sqlserver-conn:{SiteName}</c> (instancia/servicio) y el material por
/// <c>PrivateKeyLocationRef</c>, pone el cert en LocalMachine\My y actualiza la selección de
/// certificado por instancia por thumbprint vía registro. El endpoint de verificación es el
/// puerto TLS del motor (default 1433) leído del TargetBinding.
/// </summary>
public sealed class SqlServerTargetInstaller : ITargetInstaller, IConnectionTester
{
    private ISqlServerCertOps ops;
    private IPluginVault vault;
    /// <summary>
    /// Marks references made by BackupAsync, so ReadBackupThumbprint can tell them apart from other
    /// references.
    /// </summary>
    private const string BackupPrefix = "sqlserver-cert-v1:";
    private const int DefaultPort = 1433;
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public SqlServerTargetInstaller(ISqlServerCertOps ops, IPluginVault vault) { this.ops = ops; this.vault = vault; }
    public string TargetType => "SqlServer";

    /// <summary>
    /// Matching is case-insensitive. A stored JSON null becomes this exception, and malformed JSON
    /// throws from Deserialize.
    /// </summary>
    private async Task<SqlServerConnection> ConnAsync(string siteName, CancellationToken ct) =>
        JsonSerializer.Deserialize<SqlServerConnection>(await vault.Lease.ReadAsync($"sqlserver-conn:{siteName}", ct), JsonOpts)
        ?? throw new InvalidOperationException("Conexión SQL Server inválida en el vault.");

    /// <summary>
    /// A port of 0 or below falls back to 1433; 14330 stays 14330.
    /// </summary>
    private static int Port(TargetBinding b) => b.Port > 0 ? b.Port : DefaultPort;

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var prev = ops.ReadCertificateThumbprint(conn.InstanceRegistryKey);
        // A failed probe yields null instead of failing the backup; cancellation still propagates.
        var served = await TryServedAsync(b, ct);
        // An empty registry value gives "sqlserver-cert-v1:none"; a value "ab12" gives
        // "sqlserver-cert-v1:ab12".
        return new InstallBackup($"{BackupPrefix}{(string.IsNullOrEmpty(prev) ? "none" : prev)}", served);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // The key PEM comes from the vault by reference and is paired with the certificate PEM to
        // build one certificate with its private key.
        var key = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        using var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(material.CertificatePem, key);
        // Round-tripping through an empty-password PFX lets ImportPfx load the key with
        // machine-level, persisted key storage.
        var pfx = cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, "");
        var thumbprint = ops.ImportPfx(pfx, password: "");
        // Example: "AB 12 CD" becomes "ab12cd" before it is written to the registry.
        var thumbprintLower = thumbprint.Replace(" ", "").ToLowerInvariant();
        ops.WriteCertificateThumbprint(conn.InstanceRegistryKey, thumbprintLower);
        ops.TryGrantPrivateKeyRead(thumbprint, conn.ServiceName);
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // Completes only when the service reports Running again, or when ct cancels the wait.
        await ops.RestartServiceAsync(conn.ServiceName, ct); // SQL no recarga certificados en caliente
    }

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var served = await ops.GetServedThumbprintAsync(b.Hostname, Port(b), ct);
            // The comparison ignores case, and a null served thumbprint never matches.
            var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
            or System.Security.Authentication.AuthenticationException or TimeoutException or OperationCanceledException)
        {
            // la excepción cruda puede llevar endpoint/contexto TLS → no se vuelca en la verificación
            return new VerifyResult(false, null, $"TLS probe failed ({ex.GetType().Name})");
        }
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // A "none" reference yields null, which is written as an empty string to clear the
        // selection.
        var prev = ReadBackupThumbprint(backup);
        // SQL: restaurar el thumbprint anterior (o limpiar) y reiniciar
        ops.WriteCertificateThumbprint(conn.InstanceRegistryKey, prev ?? "");
        await ops.RestartServiceAsync(conn.ServiceName, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        // Only checks that the vault entry exists and parses. Any failure except cancellation is
        // reported as missing configuration.
        try { _ = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new(false, "No hay configuración local disponible para este destino.", null); }
        try
        {
            // Uses the same 1433 default as Port, applied to the test target.
            var port = target.Port <= 0 ? DefaultPort : target.Port;
            var served = await ops.GetServedThumbprintAsync(target.Hostname, port, ct);
            // Success needs only a presented certificate; its thumbprint is not compared.
            if (served is null) return new(false, "El endpoint TLS no presentó un certificado.", null);
            return new(true, "Configuración local y endpoint TLS accesibles; no se ejecutó reinicio.", null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new(false, $"La prueba TLS local falló ({ex.GetType().Name}).", null); }
    }

    private async Task<string?> TryServedAsync(TargetBinding b, CancellationToken ct)
    {
        // Any probe failure except cancellation becomes null.
        try { return await ops.GetServedThumbprintAsync(b.Hostname, Port(b), ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    private static string? ReadBackupThumbprint(InstallBackup backup)
    {
        // A reference without the prefix falls back to PreviousThumbprint, the served thumbprint
        // captured at backup time.
        if (!backup.BackupReference.StartsWith(BackupPrefix, StringComparison.Ordinal)) return backup.PreviousThumbprint;
        var value = backup.BackupReference[BackupPrefix.Length..];
        return value == "none" ? null : value;
    }
}
