using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Exchange;

/// <summary>
/// Instalador para Exchange (plugin-exchange). Lee de la store de secretos del Agente la entrada
/// <c>exchange-conn:{SiteName}</c> (servicios y carga del snap-in) y el material por
/// <c>PrivateKeyLocationRef</c>; importa el certificado con Import-ExchangeCertificate y lo
/// habilita sobre los servicios. El checkpoint es el thumbprint habilitado antes.
/// </summary>
public sealed class ExchangeTargetInstaller : ITargetInstaller, IConnectionTester
{
    private readonly IExchangePowerShellOps ops;
    private readonly IPluginVault vault;
    private const string BackupPrefix = "exchange-cert-v1:";
    private const int DefaultPort = 443;
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public ExchangeTargetInstaller(IExchangePowerShellOps ops, IPluginVault vault) { this.ops = ops; this.vault = vault; }
    public string TargetType => "Exchange";

    /// <summary>
    /// The vault entry is JSON shaped like ExchangeConnection, read with case-insensitive names.
    /// A connection without services cannot enable anything and is rejected.
    /// </summary>
    private async Task<ExchangeConnection> ConnAsync(string? siteName, CancellationToken ct)
    {
        var conn = JsonSerializer.Deserialize<ExchangeConnection>(await vault.Lease.ReadAsync($"exchange-conn:{siteName}", ct), JsonOpts);
        return conn?.Services is { Count: > 0 } ? conn
            : throw new InvalidOperationException("Conexión Exchange inválida en el vault.");
    }

    private static int Port(int port) => port > 0 ? port : DefaultPort;

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var prev = await ops.GetEnabledThumbprintAsync(conn, ct);
        // A failed probe does not stop the backup. The served thumbprint is then null.
        var served = await TryServedAsync(b, ct);
        return new InstallBackup($"{BackupPrefix}{prev ?? "none"}", served);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var key = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, key);
        // Import-ExchangeCertificate takes the password as a SecureString, which cannot be empty,
        // so each PFX gets a one-time random one.
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var thumbprint = await ops.ImportCertificateAsync(conn, cert.Export(X509ContentType.Pfx, password), password, ct);
        await ops.EnableCertificateAsync(conn, thumbprint, ct);
    }

    /// <summary>Enable-ExchangeCertificate already rebinds the services; there is nothing to reload.</summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var served = await ops.GetServedThumbprintAsync(b.Hostname, Port(b.Port), ct);
            var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
            or System.Security.Authentication.AuthenticationException or TimeoutException or OperationCanceledException)
        {
            // The raw exception may carry endpoint or TLS context, so only its type is reported.
            return new VerifyResult(false, null, $"TLS probe failed ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Re-enables the checkpoint's certificate on the same services. Exchange cannot disable a
    /// certificate on a service, so a checkpoint with none enabled cannot be restored and throws.
    /// </summary>
    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        if (backup.BackupReference?.StartsWith(BackupPrefix, StringComparison.Ordinal) != true)
            throw new InvalidOperationException("El checkpoint no es un certificado Exchange de este instalador.");
        var prev = backup.BackupReference[BackupPrefix.Length..];
        if (prev == "none")
            throw new InvalidOperationException("No había un certificado habilitado en esos servicios: no hay nada que rehabilitar.");
        await ops.EnableCertificateAsync(conn, prev, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        // Local configuration and the Exchange shell are checked first; nothing is enabled.
        try { _ = await ops.GetEnabledThumbprintAsync(await ConnAsync(target.SiteName, ct), ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new(false, $"No hay configuración local o shell de Exchange disponible para este destino ({ex.GetType().Name}).", null); }
        try
        {
            var served = await ops.GetServedThumbprintAsync(target.Hostname, Port(target.Port), ct);
            if (served is null) return new(false, "El endpoint TLS no presentó un certificado.", null);
            return new(true, "Shell de Exchange y endpoint TLS accesibles; no se habilitó nada.", null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new(false, $"La prueba TLS local falló ({ex.GetType().Name}).", null); }
    }

    private async Task<string?> TryServedAsync(TargetBinding b, CancellationToken ct)
    {
        // Any probe failure except cancellation yields null.
        try { return await ops.GetServedThumbprintAsync(b.Hostname, Port(b.Port), ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }
}
