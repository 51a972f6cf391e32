using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.FileReload;

public sealed class FileReloadTargetInstaller : ITargetInstaller, IRollbackStateVerifier, IConnectionTester, ICheckpointDisposer, ITargetConfigurationValidator, ICertificateScopedCheckpoint, ICoveredNameReporter
{
    private readonly string _targetType;
    private readonly IFileReloadOpsFactory _opsFactory;
    private readonly IPluginVault _vault;

    // — Sello que recuerda el nombre canónico de un respaldo ya hecho.
    //   Va dentro de BackupReference, no es un campo nuevo.
    private const string CanonicalNameTag = "|cert=";

    public FileReloadTargetInstaller(string targetType, IFileReloadOpsFactory opsFactory,
        IPluginVault vault)
    { _targetType = targetType; _opsFactory = opsFactory; _vault = vault; }

    /// <summary>Tipo de destino, p. ej. "Apache".</summary>
    public string TargetType => _targetType;

    private Task<FileReloadConnection> ConnAsync(TargetBinding b, CancellationToken ct) =>
        FileReloadConnectionSource.ReadAsync(_vault, _targetType, b.SiteName, ct);

    private static IEnumerable<string> Paths(CertificateFileSet files)
    {
        // Ordinal de-duplication, so a single-file layout where certificate and key share a path
        // is backed up, restored and discarded once, not twice. The chain is included only when it
        // has its own path.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (seen.Add(files.CertPath)) yield return files.CertPath;
        if (seen.Add(files.KeyPath)) yield return files.KeyPath;
        if (files.ChainPath is not null && seen.Add(files.ChainPath)) yield return files.ChainPath;
    }

    // El BackupReference lleva el nombre sellado. Rollback y DiscardCheckpoint reciben el
    // respaldo de vuelta y NO el certificado, así que sin este sello no sabrían
    // qué junta había y restaurarían — o peor, borrarían — la equivocada.
    private static string? CanonicalNameOf(InstallBackup backup)
    {
        // LastIndexOf takes the final tag, so a site name that itself contains "|cert=" still
        // yields the name stamped at the end. A reference without the tag gives null, and the
        // callers then resolve with an empty name.
        var cut = backup.BackupReference.LastIndexOf(CanonicalNameTag, StringComparison.Ordinal);
        return cut >= 0 ? backup.BackupReference[(cut + CanonicalNameTag.Length)..] : null;
    }

    public Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct) =>
        BackupCoreAsync(b, null, ct);

    /// <summary>
    /// Respalda sabiendo QUÉ certificado se va a instalar. En el layout canónico los archivos
    /// se nombran por el certificado, así que el nombre del respaldo depende de ese dato: sin
    /// él, un certificado nuevo cuyo nombre coincida con una llave ya existente sobreescribiría
    /// un respaldo que apunta a un certificado distinto, y el rollback traería de vuelta el que
    /// no era. <paramref name="material"/> lo recibe el Satellite, así la regla queda dentro del
    /// plugin y no en cada uno de los clientes del API.
    /// </summary>
    public Task<InstallBackup> BackupAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct) =>
        BackupCoreAsync(b, material, ct);

    private async Task<InstallBackup> BackupCoreAsync(TargetBinding b, CertificateMaterial? material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // Canonical layouts name files after the certificate, so without the material the backup
        // cannot know which files it is saving; this refuses before anything on the server is
        // touched.
        if (conn.UsesCanonicalPaths && material is null)
            throw new InvalidOperationException("Este destino delega en el producto el nombre del archivo, así que "
                + "el respaldo necesita saber qué certificado se va a instalar. El Satellite que lo despacha es "
                + "anterior a esa capacidad.");

        var canonicalName = conn.UsesCanonicalPaths
            ? CanonicalCertificatePaths.NameFor(material!.CertificatePem)
            : null;
        var files = CanonicalCertificatePaths.Resolve(conn, canonicalName ?? string.Empty);
        await using var ops = await _opsFactory.OpenAsync(conn, ct);
        var previousThumbprint = await ops.ReadThumbprintAsync(files.CertPath, ct);
        await ops.BackupFilesAsync(Paths(files), ct);
        // The canonical name is stamped after the tag so rollback, discard and the restored-state
        // check, which only get the backup back, resolve the same file set. With site "web" and
        // name "example": "filereload:web|cert=example".
        var reference = files.IsCanonical
            ? "filereload:" + b.SiteName + CanonicalNameTag + canonicalName
            : "filereload:" + b.SiteName;
        return new InstallBackup(reference, previousThumbprint);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var canonicalName = conn.UsesCanonicalPaths
            ? CanonicalCertificatePaths.NameFor(material.CertificatePem)
            : string.Empty;
        var files = CanonicalCertificatePaths.Resolve(conn, canonicalName);
        await using var ops = await _opsFactory.OpenAsync(conn, ct);
        var keyPem = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);

        var provisioner = ProvisionerFor(conn, ops);

        // Primero el plan, y SIEMPRE antes de escribir nada. Si pudiera fallar a la mitad
        // se quedaría el certificado nuevo escrito, y el fallo diría que no se instaló
        // NADA — que es falso.
        var plan = files.IsCanonical
            ? await PlanVhostsAsync(ops, material, canonicalName, files, ct)
            : null;

        var refusal = plan?.RefusalReason;
        if (refusal is not null)
            throw new InvalidOperationException(refusal + ": hay un vhost que este certificado "
                + "NO cubre apuntando a la ruta que este despliegue iba a escribir. Escribirla le "
                + "cambiaría el certificado a un sitio que nadie nombró. No se modificó nada en el "
                + "servidor.");

        // When the connection points certificate and key at the same path, everything goes into
        // one file in the order certificate, chain, key, with a single write flagged true.
        if (string.Equals(files.CertPath, files.KeyPath, StringComparison.Ordinal))
        {
            // Un único archivo .pem: certificado, cadena y llave juntos.
            var parts = new List<string> { material.CertificatePem };
            if (!string.IsNullOrEmpty(material.ChainPem)) parts.Add(material.ChainPem);
            parts.Add(keyPem);
            await ops.WriteFileAsync(files.CertPath, string.Join("\n", parts), true, ct);
        }
        else
        {
            // The key is written first with the flag true, the same flag used for the combined
            // file that also holds the key.
            await EnsureDirectoriesAsync(ops, files, ct);
            await ops.WriteFileAsync(files.KeyPath, keyPem, true, ct);
            // With no separate chain path the chain is appended to the certificate file. An empty
            // chain still leaves a trailing newline after the certificate.
            if (files.ChainPath is null)
                await ops.WriteFileAsync(files.CertPath, material.CertificatePem + "\n" + material.ChainPem, false, ct);
            else
            {
                await ops.WriteFileAsync(files.CertPath, material.CertificatePem, false, ct);
                // An empty chain writes no chain file, so a stale chain file at that path stays as
                // it was; the path is still part of the backup.
                if (!string.IsNullOrEmpty(material.ChainPem))
                    await ops.WriteFileAsync(files.ChainPath, material.ChainPem, false, ct);
            }
        }

        if (plan is not null)
            await new ApacheVhostRewriter(ops)
                .ApplyAsync(b.Hostname, b.Port, plan.ToRewrite, files.CertPath, files.KeyPath, canonicalName, ct);

        // Por último Y aparte: si el endpoint no se puede crear el despliegue se da por
        // fallido aun con el certificado ya escrito.
        if (provisioner is not null)
            await provisioner.EnsureAsync(b.Hostname, b.Port, files, ct);
    }

    /// <summary>
    /// Los nombres que el certificado cubre y para los que ningún vhost sirve TLS todavía.
    /// Vacío cuando el destino no usa el layout canónico.
    ///
    /// Lo calcula CON EL VHOST EN LA MANO, igual que InstallAsync: son la misma planeación,
    /// así que la lista y lo que se hace dicen lo mismo.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetCoveredNamesWithoutTlsAsync(
        TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        if (!conn.UsesCanonicalPaths)
            return Array.Empty<string>();

        var canonicalName = CanonicalCertificatePaths.NameFor(material.CertificatePem);
        var files = CanonicalCertificatePaths.Resolve(conn, canonicalName);
        await using var ops = await _opsFactory.OpenAsync(conn, ct);
        var plan = await PlanVhostsAsync(ops, material, canonicalName, files, ct);
        return plan.CoveredNamesWithoutTls;
    }

    /// <summary>
    /// Decide qué vhosts cubren el endpoint. Va entre la llegada del
    /// certificado y la escritura de los archivos: si falla no se deja nada cambiado.
    /// </summary>
    private static async Task<VhostRewritePlan> PlanVhostsAsync(IFileReloadOps ops,
        CertificateMaterial material, string canonicalName, CertificateFileSet files, CancellationToken ct)
    {
        // Output from apache2ctl -S is what lists the vhosts; stderr is discarded so only the dump
        // reaches the parser.
        var dump = await ops.RunProbeAsync("apache2ctl -S 2>/dev/null", ct);
        if (dump.ExitCode != 0)
            throw new InvalidOperationException(
                $"No se pudo leer la configuración de vhosts del servidor (apache2ctl -S devolvió {dump.ExitCode}). "
                + "Sin poder mirar antes de actuar, reescribir sería editar a ciegas la configuración de un cliente.");

        var vhosts = new List<(ApacheVirtualHost Vhost, VhostTlsDirectives? Directives)>();
        foreach (var vhost in ApacheVirtualHostDump.Parse(dump.StandardOutput))
        {
            var text = await ops.ReadTextAsync(vhost.ConfigFile, ct);
            // A config file that cannot be read keeps its vhost in the list with null directives,
            // leaving the planner to decide what an unknown vhost means.
            vhosts.Add((vhost, text is null ? null : ApacheVhostTlsDirectives.Read(text, vhost.ConfigLine)));
        }

        return ApacheVhostRewritePlan.Build(vhosts, NamesOf(material.CertificatePem), canonicalName,
            files.CertPath, files.KeyPath);
    }

    private static IReadOnlyList<string> NamesOf(string certificatePem)
    {
        using var certificate = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(certificatePem);
        var names = new List<string>();
        var commonName = certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true)
            .Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "2.5.4.3")
            .Select(rdn => rdn.GetSingleElementValue())
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (commonName is not null) names.Add(commonName);
        names.AddRange(certificate.Extensions.OfType<System.Security.Cryptography.X509Certificates.X509SubjectAlternativeNameExtension>()
            .SelectMany(ext => ext.EnumerateDnsNames()).Where(n => !string.IsNullOrWhiteSpace(n)));
        // DNS names are case-insensitive, so a CN repeated in the SAN list appears once: CN
        // "a.example" plus SANs "A.example", "b.example" gives two names.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Crea los directorios sólo cuando los archivos siguen el layout canónico.
    /// </summary>
    private static async Task EnsureDirectoriesAsync(IFileReloadOps ops, CertificateFileSet files, CancellationToken ct)
    {
        if (!files.IsCanonical) return;

        // The certificate directory is world-readable (0755) while the key directory is owner-only
        // (0700); chmod runs even when the directory already existed, so an existing key directory
        // is tightened too.
        foreach (var (dir, mode) in new[]
        {
            (DirectoryOf(files.CertPath), "0755"),
            (DirectoryOf(files.KeyPath), "0700"),
        })
        {
            // Paths are single-quoted for the shell so spaces or quotes in them cannot split the
            // command.
            var created = await ops.RunProbeAsync($"mkdir -p {Quote(dir)} && chmod {mode} {Quote(dir)}", ct);
            if (created.ExitCode != 0)
                throw new InvalidOperationException(
                    $"No se pudo crear el directorio '{dir}' del layout canónico (mkdir/chmod devolvió {created.ExitCode}). "
                    + "Sin él no hay dónde escribir el certificado ni la llave.");
        }
    }

    private static string DirectoryOf(string filePath)
    {
        var cut = filePath.LastIndexOf('/');
        // A path with no slash, or whose only slash is the first character, yields the root
        // directory: "/cert.pem" gives "/".
        return cut <= 0 ? "/" : filePath[..cut];
    }

    // Sólo Apache sabe aprovisionar el endpoint. Otro producto que lo pida se rechaza:
    // reescribir configuración ajena sin haberla revisado no se improvisa.
    private ApacheEndpointProvisioner? ProvisionerFor(FileReloadConnection conn, IFileReloadOps ops)
    {
        // A connection that does not ask for provisioning gets null here for every target type;
        // only a request to provision on a non-Apache type throws.
        if (!conn.ShouldProvisionEndpoint) return null;

        if (!string.Equals(_targetType, "Apache", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"El destino de tipo '{_targetType}' pide aprovisionar el "
                + "endpoint, y eso hoy sólo lo sabe hacer Apache. No se improvisa el equivalente en otro "
                + "producto sobre la configuración de un cliente.");

        return new ApacheEndpointProvisioner(ops);
    }

    /// <summary>
    /// Para deshacer y descartar el respaldo. A diferencia de <see cref="ProvisionerFor"/>,
    /// sin lanzar jamás: deshacer lo que el aprovisionamiento cambió no exige poder
    /// aprovisionar, y quedarse sin deshacer porque el producto es otro sería
    /// dejar ese endpoint para siempre.
    /// </summary>
    private ApacheEndpointProvisioner? CleanupProvisionerFor(FileReloadConnection conn, IFileReloadOps ops)
    {
        // Only the "not Apache" refusal is swallowed, so cleanup on other products simply skips
        // the endpoint undo instead of aborting.
        try { return ProvisionerFor(conn, ops); }
        catch (InvalidOperationException) { return null; }
    }

    public async Task<TargetConfigurationCheck> ValidateConfigurationAsync(
        TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var configTest = ConfigTestCommandFor(conn);
        if (configTest is null) return TargetConfigurationCheck.NotRun;

        var files = CanonicalCertificatePaths.Resolve(conn, CanonicalCertificatePaths.NameFor(material.CertificatePem));
        await using var ops = await _opsFactory.OpenAsync(conn, ct);
        // Si no queda nada donde leer, no hay qué validar contra todavía. Que no se haya
        // corrido la prueba no es lo mismo que haberla perdido.
        if (string.IsNullOrWhiteSpace(await ops.ReadTextAsync(files.CertPath, ct)))
            return TargetConfigurationCheck.NotRun;

        var result = await ops.RunProbeAsync(configTest, ct);
        return result.ExitCode == 0
            ? TargetConfigurationCheck.Passed
            : TargetConfigurationCheck.Failed($"config-test-exit-{result.ExitCode}");
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        await using var ops = await _opsFactory.OpenAsync(conn, ct);
        var configTest = ConfigTestCommandFor(conn);
        // The config test runs before reload so a broken configuration is caught before the server
        // is asked to reload it.
        if (configTest is not null) await ops.RunConfigTestAsync(configTest, ct);
        await ops.RunReloadAsync(conn.ReloadCommand, ct);
    }

    internal string? ConfigTestCommandFor(FileReloadConnection conn)
    {
        var custom = conn.ConfigTestCommand?.Trim();
        // The literal "none", in any case, disables the test entirely; a blank value falls back to
        // the per-product default.
        if (string.Equals(custom, "none", StringComparison.OrdinalIgnoreCase)) return null;
        if (!string.IsNullOrEmpty(custom)) return custom;
        return DefaultConfigTestCommand(_targetType);
    }

    public static string? DefaultConfigTestCommand(string targetType) => targetType.ToLowerInvariant() switch
    {
        "apache" => "apachectl configtest",
        "nginx" => "nginx -t",
        _ => null,
    };

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var thumbprint = await _opsFactory.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
            // A null thumbprint never matches; comparison ignores case because hex thumbprints may
            // arrive in either case.
            var ok = thumbprint is not null && string.Equals(thumbprint, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(ok, thumbprint, ok ? null : "served certificate did not match expected thumbprint");
        }
        // Un TLS caído cuenta como verificación fallida, no como excepción; la cancelación del llamador sí se propaga.
        catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException or TimeoutException or OperationCanceledException
                                   && !ct.IsCancellationRequested)
        {
            return new VerifyResult(false, null, $"TLS probe failed ({ex.GetType().Name})");
        }
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var files = CanonicalCertificatePaths.Resolve(conn, CanonicalNameOf(backup) ?? string.Empty);
        await using var ops = await _opsFactory.OpenAsync(conn, ct);

        // Al revés del orden en que se aprovisiona, y antes de volver a recargar: el recargado
        // final tiene que verse ya sirviendo el certificado de antes.
        var provisioner = CleanupProvisionerFor(conn, ops);
        if (provisioner is not null) await provisioner.UndoAsync(b.Hostname, b.Port, ct);

        if (files.IsCanonical)
            await new ApacheVhostRewriter(ops).UndoAsync(b.Hostname, b.Port, ct);

        await ops.RestoreBackupsAsync(Paths(files), ct);
        await ops.RunReloadAsync(conn.ReloadCommand, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        // Only the local configuration is read; no empty-site binding is ever sent to the server.
        // Any failure except cancellation is reported as missing configuration.
        try { await ConnAsync(new TargetBinding(string.Empty, _targetType, target.SiteName, target.Hostname, target.Port), ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "No hay configuración local disponible para este destino."); }
        try
        {
            var thumbprint = await _opsFactory.GetServedThumbprintAsync(target.Hostname, target.Port, ct);
            return thumbprint is null
                ? new ConnectionTestResult(false, "El endpoint TLS no presentó un certificado.")
                : new ConnectionTestResult(true, "Configuración local y endpoint TLS accesibles; no se ejecutó reload.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, $"La prueba TLS local falló ({ex.GetType().Name})."); }
    }

    public async Task DiscardCheckpointAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var files = CanonicalCertificatePaths.Resolve(conn, CanonicalNameOf(backup) ?? string.Empty);
        await using var ops = await _opsFactory.OpenAsync(conn, ct);
        // Backups are discarded before forgetting provisioning and vhost state, so the next
        // deployment starts with no checkpoint for these paths.
        await ops.DiscardBackupsAsync(Paths(files), ct);

        // Lo que dejó el aprovisionamiento también se olvida, para que el siguiente
        // despliegue pueda moverlo.
        var provisioner = CleanupProvisionerFor(conn, ops);
        if (provisioner is not null) await provisioner.ForgetAsync(b.Hostname, b.Port, ct);

        if (files.IsCanonical)
            await new ApacheVhostRewriter(ops).ForgetAsync(b.Hostname, b.Port, ct);
    }

    public async Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var files = CanonicalCertificatePaths.Resolve(conn, CanonicalNameOf(backup) ?? string.Empty);
        await using var ops = await _opsFactory.OpenAsync(conn, ct);
        var thumbprint = await ops.ReadThumbprintAsync(files.CertPath, ct);
        // Restored means the certificate file on disk again has the thumbprint recorded at backup
        // time; if both were null this also reports restored.
        return string.Equals(thumbprint, backup.PreviousThumbprint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// POSIX single-quote escaping: each quote becomes '\'' so "it's" becomes 'it'\''s'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
