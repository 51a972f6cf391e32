using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Iis;

/// <summary>
/// Instalador para IIS (plugin-iis). El destino es el binding https del sitio
/// <c>SiteName</c> que atiende <c>Hostname:Port</c>; no hay entrada de conexión en el vault, sólo
/// el material por <c>PrivateKeyLocationRef</c>. El certificado va a LocalMachine\My y el binding
/// pasa a su thumbprint; el checkpoint es el thumbprint que el binding tenía.
/// </summary>
public sealed class IisTargetInstaller : ITargetInstaller, IConnectionTester, ITargetEndpointEnumerator, IRollbackStateVerifier
{
    private readonly IIisBindingEnumerator ops;
    private readonly IPluginVault vault;
    private const string BackupPrefix = "iis-binding-v1:";
    private const int DefaultPort = 443;

    public IisTargetInstaller(IIisBindingEnumerator ops, IPluginVault vault) { this.ops = ops; this.vault = vault; }
    public string TargetType => "IIS";

    private static int Port(int port) => port > 0 ? port : DefaultPort;

    /// <summary>
    /// The bindings that answer host:port, the way HTTP.sys picks them: those naming the host
    /// (case-insensitive, trailing dot ignored) win; without any, the empty-host bindings on that
    /// port answer.
    /// </summary>
    private static IReadOnlyList<IisHttpsBinding> Serving(IEnumerable<IisHttpsBinding> bindings, string host, int port)
    {
        var onPort = bindings.Where(x => x.Port == port).ToList();
        var exact = onPort.Where(x => string.Equals(x.Host.TrimEnd('.'), host.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase)).ToList();
        return exact.Count > 0 ? exact : onPort.Where(x => x.Host.Length == 0).ToList();
    }

    /// <summary>The site's binding that serves the target; throws when the site has none.</summary>
    private async Task<IisHttpsBinding> BindingAsync(TargetBinding b, CancellationToken ct)
    {
        var site = (await ops.ListHttpsBindingsAsync(ct))
            .Where(x => string.Equals(x.SiteName, b.SiteName, StringComparison.OrdinalIgnoreCase));
        return Serving(site, b.Hostname, Port(b.Port)).FirstOrDefault()
            ?? throw new InvalidOperationException(
                $"El sitio IIS '{b.SiteName}' no tiene un binding https que atienda {b.Hostname}:{Port(b.Port)}.");
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var binding = await BindingAsync(b, ct);
        // A failed probe does not stop the backup. The served thumbprint is then null.
        var served = await TryServedAsync(b.Hostname, Port(b.Port), ct);
        return new InstallBackup($"{BackupPrefix}{binding.CertificateHash ?? "none"}", served);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        // The binding is found before anything is imported, so a missing one changes nothing.
        var binding = await BindingAsync(b, ct);
        var key = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, key);
        // Exported with an empty password, the same one ImportPfx is given to load it back.
        var hash = ops.ImportPfx(cert.Export(X509ContentType.Pfx, ""), password: "");
        await ops.SetBindingCertificateAsync(binding, hash, ct);
    }

    /// <summary>HTTP.sys serves a rebound certificate at once; there is nothing to reload.</summary>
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

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct) =>
        await ops.SetBindingCertificateAsync(await BindingAsync(b, ct), ReadBackupHash(backup), ct);

    /// <summary>The binding holds the checkpoint's thumbprint again (or none, when it had none).</summary>
    public async Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct) =>
        string.Equals((await BindingAsync(b, ct)).CertificateHash, ReadBackupHash(backup), StringComparison.OrdinalIgnoreCase);

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        // Reading the bindings is the local check; nothing is changed. Without a site name any
        // site's binding counts.
        var port = Port(target.Port);
        try
        {
            var bindings = (await ops.ListHttpsBindingsAsync(ct))
                .Where(x => string.IsNullOrEmpty(target.SiteName) || string.Equals(x.SiteName, target.SiteName, StringComparison.OrdinalIgnoreCase));
            if (Serving(bindings, target.Hostname, port).Count == 0)
                return new(false, $"Ningún binding https de IIS atiende {target.Hostname}:{port}.", null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new(false, $"No se pudo leer la configuración de IIS ({ex.GetType().Name}).", null); }
        try
        {
            var served = await ops.GetServedThumbprintAsync(target.Hostname, port, ct);
            if (served is null) return new(false, "El endpoint TLS no presentó un certificado.", null);
            return new(true, "Binding https de IIS y endpoint TLS accesibles; no se modificó nada.", null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new(false, $"La prueba TLS local falló ({ex.GetType().Name}).", null); }
    }

    /// <summary>
    /// Every site that serves the queried hostname and port. A site answering through an
    /// empty-host binding is reported under the queried hostname, the name it serves it by.
    /// </summary>
    public async Task<IReadOnlyList<EnumeratedTargetEndpoint>> EnumerateAsync(TargetEndpointQuery query, CancellationToken ct) =>
        Serving(await ops.ListHttpsBindingsAsync(ct), query.Hostname, Port(query.Port))
            .Select(x => new EnumeratedTargetEndpoint(x.SiteName, query.Hostname, x.Port))
            .Distinct()
            .ToList();

    private async Task<string?> TryServedAsync(string host, int port, CancellationToken ct)
    {
        // Any probe failure except cancellation yields null.
        try { return await ops.GetServedThumbprintAsync(host, port, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>"iis-binding-v1:none" yields null; a reference this installer did not write throws.</summary>
    private static string? ReadBackupHash(InstallBackup backup)
    {
        if (backup.BackupReference?.StartsWith(BackupPrefix, StringComparison.Ordinal) != true)
            throw new InvalidOperationException("El checkpoint no es un binding IIS de este instalador.");
        var value = backup.BackupReference[BackupPrefix.Length..];
        return value == "none" ? null : value;
    }
}
