using ControlPlane.Core.Contracts;
using ControlPlane.Core.Domain;

namespace Agent.Installers.FileReload;

/// <summary>
/// What a certificate provision has to DO to the live vhosts: which covering vhosts are rewritten to run
/// from the new certificate, which are left as they are, and which covered names no vhost with a
/// certificate serves.
///
/// <para>A vhost that covers none of the certificate's names but already runs from the paths the install
/// writes to refuses the whole request before anything is rewritten.</para>
/// </summary>
public static class ApacheVhostRewritePlan
{
    /// <summary>The refusal returned when a vhost that covers none of the certificate's names already
    /// runs from the certificate or key path this install writes to: overwriting those paths would change
    /// the certificate that vhost serves.
    ///
    /// <para>The match is on the <b>path</b>, which is what Apache will actually serve, not on the
    /// certificate's name.</para></summary>
    public const string SharedPathRefusal = "vhost-path-shared-with-uncovered-name";

    /// <summary>The vhosts a request rewrites, the covering vhosts left as they are, and the covered names
    /// that no vhost naming a certificate file serves.</summary>
    public static VhostRewritePlan Build(
        IReadOnlyList<(ApacheVirtualHost Vhost, VhostTlsDirectives? Tls)> vhosts,
        IReadOnlyList<string> certificateNames,
        string canonicalName,
        string certificateFile,
        string certificateKeyFile)
    {
        // The refusal is checked for EVERY vhost in the dump before any is rewritten, so a shared path
        // refuses even when the uncovered vhost is declared after the covered one.
        var uncoveredMine = vhosts.Where(e =>
            (!CoversAnyNameOf(certificateNames, e.Vhost) && e.Tls is not null)
            && (SamePath(e.Tls.CertificateFile, certificateFile) || SamePath(e.Tls.CertificateKeyFile, certificateKeyFile))).ToList();
        if (uncoveredMine.Count > 0)
        {
            // Nothing is planned at all on refusal, so a caller sees no rewrites and no preserved
            // vhosts alongside the reason.
            return new VhostRewritePlan([], [], [], SharedPathRefusal);
        }

        var rewrites = new List<VhostRewrite>();
        // A covering vhost that ALREADY carries a declared certificate which is MORE SPECIFIC than the one
        // being installed is left exactly as it is -- not rewritten, not a refusal.
        var preserved = new List<ApacheVirtualHost>();
        foreach (var (vhost, tls) in vhosts)
        {
            // A covering vhost with no SSLCertificateFile is skipped here, because it is not
            // serving a certificate the install could replace; its names still feed the
            // uncovered-name list below.
            if (!CoversAnyNameOf(certificateNames, vhost) || tls is null || tls.CertificateFile is null)
            {
                continue;
            }
            // Preservation happens only when a wildcard is being installed over a vhost whose
            // marker names a non-wildcard certificate. Any other prior marker, or none, is
            // rewritten.
            if (AMoreSpecificCertificateAlreadyServesIt(tls.OrbitCertificateName, canonicalName))
            {
                preserved.Add(vhost);
                continue;
            }
            rewrites.Add(new VhostRewrite(vhost, tls));
        }

        // The names served by a TLS vhost that names a certificate file.
        var withTls = vhosts.Where(e => e.Tls is not null).ToArray();
        // Names compare case-insensitively, matching how host names are treated, so "Example.com"
        // on one vhost counts as served for "example.com" on another.
        var namesWithTls = withTls.Where(e => e.Tls!.CertificateFile is not null)
            .SelectMany(e => NamesOf(e.Vhost)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Every name on a TLS vhost that the new certificate covers and no vhost naming a certificate
        // file serves -- including several names declared on one vhost.
        var uncoveredNames =
            (from entry in withTls
             from name in NamesOf(entry.Vhost)
             where CertificateEndpointSelection.Covers(certificateNames, name)
                   && !namesWithTls.Contains(name)
             select name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A null reason means the plan may be applied, including when both lists and the uncovered
        // names are empty.
        return new VhostRewritePlan(rewrites, preserved, uncoveredNames, null);
    }

    private static IEnumerable<string> NamesOf(ApacheVirtualHost vhost) =>
        [vhost.ServerName, .. vhost.Aliases];

    private static bool CoversAnyNameOf(IReadOnlyList<string> certificateNames, ApacheVirtualHost vhost) =>
        NamesOf(vhost).Any(n => CertificateEndpointSelection.Covers(certificateNames, n));

    // True only when the vhost's marker names a certificate other than the request's canonical name, and
    // the request installs a wildcard over a certificate that is not one.
    private static bool AMoreSpecificCertificateAlreadyServesIt(string? marker, string canonicalName) =>
        marker is not null
        && !string.Equals(marker, canonicalName, StringComparison.OrdinalIgnoreCase)
        && canonicalName.StartsWith("wildcard.", StringComparison.OrdinalIgnoreCase)
        && !marker.StartsWith("wildcard.", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether both files refer to the same PATH -- which is not the same as referring to the
    /// same file.
    ///
    /// <para>The spellings POSIX treats as the path itself (surrounding whitespace, trailing slashes,
    /// <c>.</c> segments and repeated slashes) are folded before comparing, and nothing is added to the
    /// comparison: a symlink, a relative path, and two different files holding identical bytes are still
    /// not this guard's concern.</para></summary>
    private static bool SamePath(string? a, string? b) =>
        a is not null
        && string.Equals(NormalizePosixPath(a), NormalizePosixPath(b), StringComparison.Ordinal);

    /// <summary>
    /// Example: " /etc//ssl/./cert.pem/ " folds to "/etc/ssl/cert.pem". A leading slash is kept, so
    /// "etc/ssl" and "/etc/ssl" stay different.
    /// </summary>
    private static string NormalizePosixPath(string path)
    {
        var trimmed = path.Trim();
        var segments = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => s != ".");
        return (trimmed.StartsWith('/') ? "/" : "") + string.Join('/', segments);
    }
}

/// <summary>
/// What the endpoint's vhost must run from after a request's certificate is installed.
/// </summary>
public sealed class ApacheVhostRewriter
{
    private readonly IFileReloadOps _ops;

    public ApacheVhostRewriter(IFileReloadOps ops)
    {
        _ops = ops;
    }

    /// <summary>
    /// The directory the markers recording each endpoint's edited vhost files are kept in.</summary>
    public const string StateDirectory = "/etc/orbit/state";

    /// <summary>The marker for one endpoint of one request. The VHOST is part of the name because a request
    /// may touch the apex and a subdomain in two different files, and one marker carrying both would
    /// unwind work belonging to the file an operation never reached.</summary>
    public static string MarkerPath(string hostname, int port) =>
        StateDirectory + "/" + ApacheEndpointProvisioner.VhostName(hostname, port) + ".clmvhosts";

    public async Task ApplyAsync(
        string hostname,
        int port,
        IReadOnlyList<VhostRewrite> rewrites,
        string certificateFile,
        string certificateKeyFile,
        string canonicalName,
        CancellationToken ct)
    {
        // No rewrites means no backup and no marker, so a later undo for this endpoint returns
        // false.
        if (rewrites.Count == 0)
        {
            return;
        }

        var markerPath = MarkerPath(hostname, port);
        var edited = new List<string>();

        // Highest line first within a file, so a rewrite that changes LINE COUNT never moves the line an
        // earlier entry is about to be told to find. Vhosts do not overlap, so order between files is
        // free.
        foreach (var rewrite in rewrites.OrderByDescending(r => r.Vhost.ConfigLine))
        {
            // Two rewrites in the same file resolve to one path, so it is backed up once and the
            // second rewrite reads the first one's output.
            var resolved = await ResolveAsync(rewrite.Vhost.ConfigFile, ct);
            if (!edited.Contains(resolved, StringComparer.Ordinal))
            {
                await _ops.BackupFilesAsync([resolved], ct);
                edited.Add(resolved);
                // Recorded the moment a backup exists, not once the whole request landed: a marker is what
                // authorises restoring a file, and an operation that dies half-way must still be
                // unwindable instead of orphaning one changed vhost.
                await WriteMarkerAsync(markerPath, edited, ct);
            }

            // The file is re-read for every rewrite, not once per file, so each rewrite builds on
            // the previous one in that file.
            var content = await _ops.ReadTextAsync(resolved, ct)
                ?? throw new InvalidOperationException(
                    $"El archivo de configuración '{rewrite.Vhost.ConfigFile}' desapareció entre el " +
                    "volcado del servidor y la escritura.");
            await _ops.WriteFileAsync(
                resolved,
                ApacheVhostTlsDirectives.Rewrite(
                    content, rewrite.Vhost.ConfigLine, certificateFile, certificateKeyFile, canonicalName),
                restrictPermissions: false,
                ct);
        }
    }

    /// <summary>Restore every file the matching apply edited and remove the marker. Returns <c>false</c>
    /// when there is no marker, so nothing was applied for this endpoint.</summary>
    public async Task<bool> UndoAsync(string hostname, int port, CancellationToken ct)
    {
        var markerPath = MarkerPath(hostname, port);
        // A missing marker is the only signal that nothing was applied; an empty marker still
        // removes the file and reports true.
        var marker = await _ops.ReadTextAsync(markerPath, ct);
        if (marker is null)
        {
            return false;
        }

        var edited = FilesIn(marker);
        if (edited.Count > 0)
        {
            await _ops.RestoreBackupsAsync(edited, ct);
        }
        // The marker is removed only after the restore returns; if the restore throws, it stays so
        // the undo can be retried.
        await _ops.RunProbeAsync("rm -f " + Quote(markerPath), ct);
        return true;
    }

    /// <summary>Discard the recorded backups once a completion is accepted.
    ///
    /// <para><b>Never throws</b> except on cancellation: banked backups left behind are harmless
    /// residue.</para></summary>
    public async Task ForgetAsync(string hostname, int port, CancellationToken ct)
    {
        try
        {
            var markerPath = MarkerPath(hostname, port);
            var marker = await _ops.ReadTextAsync(markerPath, ct);
            if (marker is not null)
            {
                // If discarding fails, the catch below also skips removing the marker, so the
                // backups stay reachable by a later undo.
                await _ops.DiscardBackupsAsync(FilesIn(marker), ct);
            }
            await _ops.RunProbeAsync("rm -f " + Quote(markerPath), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Best effort, by contract: the marker is left in place.
        }
    }

    private async Task WriteMarkerAsync(string markerPath, IReadOnlyList<string> edited, CancellationToken ct)
    {
        // The directory is fixed and 0700. `mkdir -p` never changes an existing directory's mode, so the
        // chmod also tightens one that already exists.
        var made = await _ops.RunProbeAsync(
            $"mkdir -p {Quote(StateDirectory)} && chmod 0700 {Quote(StateDirectory)}",
            ct);
        if (made.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"No se pudo crear el directorio de estado del producto (mkdir devolvió {made.ExitCode}). Sin " +
                "poder anotar qué se editó, el rollback no podría deshacerlo.");
        }

        // The marker is rewritten whole with every file edited so far, one "vhost=" line per file.
        // A crash between two backups therefore leaves a list covering exactly the backed-up
        // files.
        await _ops.WriteFileAsync(
            markerPath,
            string.Concat(edited.Select(f => $"vhost={f}\n")),
            restrictPermissions: false,
            ct);
    }

    private static List<string> FilesIn(string marker)
    {
        var files = new List<string>();
        // The marker is read line by line so a CRLF file or stray spaces still parse. Lines
        // without the "vhost=" prefix are ignored.
        files.AddRange(marker.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("vhost=", StringComparison.Ordinal))
            .Select(line => line[6..]));
        return files;
    }

    /// <summary>The real path behind a vhost file.
    ///
    /// <para>Backups are filed under a CANONICAL path, so a write through a path that resolves to the same
    /// file -- such as Debian's <c>/etc/apache2/sites-enabled</c> symlinks into <c>sites-available</c> --
    /// must use the resolved path. Falls back to the given path when it cannot be resolved.</para></summary>
    private async Task<string> ResolveAsync(string path, CancellationToken ct)
    {
        var resolved = await _ops.RunProbeAsync("readlink -f " + Quote(path), ct);
        var real = resolved.StandardOutput?.Trim();
        // An empty readlink output is treated as a failure, so an empty string is never used as a
        // file path.
        return resolved.ExitCode == 0 && !string.IsNullOrEmpty(real) ? real : path;
    }

    /// <summary>
    /// POSIX single-quoting: each embedded quote becomes '\'' so the value reaches the shell as one
    /// literal word. Example: a'b becomes 'a'\''b'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", @"'\''", StringComparison.Ordinal) + "'";
}
