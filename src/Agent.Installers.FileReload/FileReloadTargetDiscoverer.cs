using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.FileReload;

/// <summary>
/// Discovery partagé des cibles "rechargée par commande". Le flux est identique pour Apache et
/// Nginx ; seules la commande de dump, la commande de version et l'interprétation du dump changent — d'où la
/// méthode abstraite ci-dessous.
/// </summary>
public abstract class FileReloadTargetDiscoverer : ITargetDiscoverer
{
    private readonly IFileReloadOpsFactory _opsFactory;
    private readonly IPluginVault _vault;

    protected FileReloadTargetDiscoverer(IFileReloadOpsFactory opsFactory, IPluginVault vault)
    {
        _opsFactory = opsFactory;
        _vault = vault;
    }

    public abstract string TargetType { get; }

    /// <summary>
    /// Opens the connection stored in the vault for this target type and site; each call opens and
    /// releases its own ops.
    /// </summary>
    public async Task<DiscoveryReport> DiscoverAsync(TargetBinding binding, CancellationToken ct)
    {
        var connection = await FileReloadConnectionSource.ReadAsync(_vault, TargetType, binding.SiteName, ct);
        var ops = await _opsFactory.OpenAsync(connection, ct);
        try
        {
            return await ReadAsync(ops, ct);
        }
        finally
        {
            // Disposal runs whether the dump parse succeeds or throws, so the ops handle is
            // released on every path.
            if (ops is not null)
                await ops.DisposeAsync();
        }
    }

    /// <summary>Interprète la sortie brute du dump de configuration pour produire le rapport.</summary>
    protected abstract Task<DiscoveryReport> ReadAsync(IFileReloadOps ops, CancellationToken ct);

    /// <summary>
    /// A non-zero exit yields null rather than throwing, so a missing binary or a failed dump
    /// degrades to an empty report instead of failing discovery.
    /// </summary>
    protected static async Task<string?> ProbeOutputAsync(IFileReloadOps ops, string command, CancellationToken ct)
    {
        var result = await ops.RunProbeAsync(command, ct);
        return result.ExitCode == 0 ? result.StandardOutput : null;
    }
}

/// <summary>
/// Découverte d'une cible Apache via l'état de la configuration actif. Invariant de sécurité : ces commandes ne
/// font que lire l'état — elles ne testent ni ne rechargent la configuration, rien n'est modifié.
/// </summary>
public sealed class ApacheTargetDiscoverer : FileReloadTargetDiscoverer
{
    public const string VersionCommand = "apache2ctl -v 2>&1";

    public ApacheTargetDiscoverer(IFileReloadOpsFactory opsFactory, IPluginVault vault)
        : base(opsFactory, vault)
    {
    }

    public override string TargetType => "Apache";

    protected override async Task<DiscoveryReport> ReadAsync(IFileReloadOps ops, CancellationToken ct)
    {
        // `apache2ctl -S` : dump de l'état de la configuration actif, pas une commande -t/-X, rien n'est modifié.
        var dump = await ProbeOutputAsync(ops, "apache2ctl -S 2>/dev/null", ct);
        // The version is read after the dump; either may be null and parsing tolerates both.
        var versionOutput = await ProbeOutputAsync(ops, VersionCommand, ct);
        var dumped = ApacheVirtualHostDump.Parse(dump);
        var configFiles = new List<string>();
        var serverRoot = ApacheVirtualHostDump.ServerRoot(dump);
        // The ServerRoot entry, when present, always comes first in the file list, ahead of
        // per-vhost files.
        if (serverRoot is not null)
            configFiles.Add(serverRoot);
        foreach (var vhost in dumped)
        {
            // Ordinal comparison keeps paths that differ only in case as separate entries; each
            // file is listed once, in first-seen order.
            if (!configFiles.Contains(vhost.ConfigFile, StringComparer.Ordinal))
                configFiles.Add(vhost.ConfigFile);
        }

        // A null version output becomes an empty string, so the match simply fails and the
        // reported version is null.
        var version = VersionLine.Match(versionOutput ?? string.Empty);
        string? reported = version.Success ? version.Groups["v"].Value : null;
        IReadOnlyList<DiscoveredVirtualHost> virtualHostsList =
            [.. dumped.Select(v => new DiscoveredVirtualHost(v.ServerName, v.Port, v.Aliases, v.ConfigFile))];
        return new DiscoveryReport(reported, configFiles, virtualHostsList);
    }

    /// <summary>
    /// Multiline lets the anchors match any line of the output, e.g. "Server version: Apache/2.4.58
    /// (Ubuntu)" yields "Apache/2.4.58 (Ubuntu)".
    /// </summary>
    private static readonly Regex VersionLine =
        new(@"^Server version:\s*(?<v>\S.*?)\s*$", RegexOptions.Compiled | RegexOptions.Multiline);
}

/// <summary>
/// Découverte d'une cible Nginx via l'état de la configuration actif. Invariant de sécurité : ces commandes ne
/// font que lire l'état — elles ne testent ni ne rechargent la configuration, rien n'est modifié.
/// </summary>
public sealed class NginxTargetDiscoverer : FileReloadTargetDiscoverer
{
    // `nginx -T` : dump de l'état de la configuration actif, pas un `nginx -t`, rien n'est modifié.
    public const string ConfigDumpCommand = "nginx -T 2>/dev/null";
    /// <summary>
    /// Redirecting stderr into stdout is required because the version is written to stderr; without
    /// it the probe output would be empty.
    /// </summary>
    public const string VersionCommand = "nginx -v 2>&1";

    public NginxTargetDiscoverer(IFileReloadOpsFactory opsFactory, IPluginVault vault)
        : base(opsFactory, vault)
    {
    }

    public override string TargetType => "Nginx";

    protected override async Task<DiscoveryReport> ReadAsync(IFileReloadOps ops, CancellationToken ct)
    {
        var dump = await ProbeOutputAsync(ops, ConfigDumpCommand, ct);
        var versionOutput = await ProbeOutputAsync(ops, VersionCommand, ct);
        var parsed = NginxConfigDump.Parse(dump);

        var version = VersionLine.Match(versionOutput ?? string.Empty);
        string? reported = version.Success ? version.Groups["v"].Value : null;

        // One virtual host is produced per listening port, so a server block on ports 80 and 443
        // gives two entries; a block with no ports gives none.
        IReadOnlyList<DiscoveredVirtualHost> virtualHosts =
            [.. parsed.ServerBlocks.SelectMany(b => b.Ports.Select(port =>
                new DiscoveredVirtualHost(b.ServerName, port, b.Aliases, b.ConfigFile)))];
        return new DiscoveryReport(reported, parsed.ConfigFiles, virtualHosts);
    }

    /// <summary>
    /// Trailing whitespace is excluded by the lazy group, e.g. "nginx version: nginx/1.24.0 "
    /// yields "nginx/1.24.0".
    /// </summary>
    private static readonly Regex VersionLine =
        new(@"^nginx version:\s*(?<v>\S.*?)\s*$", RegexOptions.Compiled | RegexOptions.Multiline);
}
