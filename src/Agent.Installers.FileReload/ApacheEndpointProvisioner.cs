using System.Globalization;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>
/// Aprovisiona, cuando el administrador lo autoriza, el endpoint TLS que el despliegue
/// necesita: el virtual host con su certificado y, si falta, la directiva Listen del puerto.
/// </summary>
/// <remarks>
/// <para>Antes de escribir nada mira el listado de <c>apache2ctl -S</c>: si ya hay un vhost
/// que sirve el nombre en ese puerto no toca nada, y si el listado no se puede leer se
/// niega a actuar.</para>
/// <para>Cada cosa que hace se anota en un marcador junto al vhost, para que
/// <see cref="UndoAsync"/> deshaga sólo lo que el despliegue creó.</para>
/// </remarks>
public sealed class ApacheEndpointProvisioner(IFileReloadOps ops)
{
    /// <summary>
    /// Donde Debian guarda los vhosts disponibles; ahí van el vhost aprovisionado y su marcador.
    /// </summary>
    public const string SitesAvailable = "/etc/apache2/sites-available";

    public const string VhostDumpCommand = "apache2ctl -S 2>/dev/null";

    public const string ModSslQueryCommand = "a2query -m ssl";

    /// <summary>
    /// These literal lines are what UndoAsync searches the marker for, so changing them would
    /// strand markers that are already written.
    /// </summary>
    private const string ModSslEnabledByUs = "modssl=enabled-by-orbit";

    private const string SiteEnabledByUs = "site=enabled-by-orbit";

    /// <summary>
    /// Crea y activa un vhost TLS para el nombre y el puerto si ningún vhost existente ya lo
    /// sirve. Devuelve false cuando no hizo falta crear nada.
    /// </summary>
    public async Task<bool> EnsureAsync(
        string hostname,
        int port,
        CertificateFileSet files,
        CancellationToken ct)
    {
        var dump = await ops.RunProbeAsync(VhostDumpCommand, ct);

        // A failed dump stops the method before anything is written, so no marker and no vhost are
        // left behind.
        if (dump.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"No se pudo leer la configuración de vhosts del servidor (apache2ctl -S devolvió {dump.ExitCode}). " +
                "Sin poder mirar antes de actuar, aprovisionar sería escribir a ciegas sobre la configuración de un cliente.");
        }

        if (ApacheVirtualHostDump.Serves(ApacheVirtualHostDump.Parse(dump.StandardOutput), hostname, port))
        {
            return false;
        }

        // Todas las herramientas de sitios o ninguna: un servidor con a2ensite pero sin
        // a2query no es uno que el plugin sepa operar, y la mitad escrita de un endpoint
        // no funciona.
        var tools = await ops.RunProbeAsync(
            "command -v a2enmod a2ensite a2dismod a2dissite a2query",
            ct);

        if (tools.ExitCode != 0)
        {
            throw new InvalidOperationException(
                "El servidor no tiene las herramientas de sitios y módulos de Apache (a2enmod/a2ensite/a2query). " +
                "El aprovisionamiento sólo sabe operar ese layout y no adivina otro: creá el vhost 443 a mano o apagá la bandera de aprovisionamiento para este destino.");
        }

        var vhostName = VhostName(hostname, port);
        var vhostPath = SitesAvailable + "/" + vhostName + ".conf";
        var markerPath = MarkerPath(hostname, port);
        var marker = new List<string> { "vhost=" + vhostName };

        var sslLoaded = await ops.RunProbeAsync(ModSslQueryCommand, ct);

        // A non-zero exit from a2query is taken to mean the module is off; the marker records it
        // only if a2enmod then succeeds.
        if (sslLoaded.ExitCode != 0)
        {
            var enabled = await ops.RunProbeAsync("a2enmod ssl", ct);

            if (enabled.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"No se pudo habilitar mod_ssl en el servidor (a2enmod devolvió {enabled.ExitCode}).");
            }

            marker.Add(ModSslEnabledByUs);
        }

        // The marker is written before the vhost, so even if a later step fails UndoAsync can
        // still disable the module and remove whatever vhost file was written.
        await ops.WriteFileAsync(markerPath, string.Join("\n", marker) + "\n", restrictPermissions: false, ct);

        // An empty or whitespace-only chain file is treated as absent, so no
        // SSLCertificateChainFile line points at a file with nothing in it.
        var chainPresent = !string.IsNullOrWhiteSpace(files.ChainPath)
            && !string.IsNullOrWhiteSpace(await ops.ReadTextAsync(files.ChainPath!, ct));

        await ops.WriteFileAsync(
            vhostPath,
            VhostContent(hostname, port, files, needsListen: await NeedsListenAsync(port, ct), chainPresent),
            restrictPermissions: false,
            ct);

        var enabledSite = await ops.RunProbeAsync("a2ensite " + vhostName + ".conf", ct);

        if (enabledSite.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"No se pudo activar el vhost recién creado (a2ensite devolvió {enabledSite.ExitCode}).");
        }

        // The site fact is only recorded after a2ensite succeeds, so UndoAsync never runs
        // a2dissite on a site this code did not enable.
        marker.Add(SiteEnabledByUs);
        await ops.WriteFileAsync(markerPath, string.Join("\n", marker) + "\n", restrictPermissions: false, ct);

        return true;
    }

    /// <summary>
    /// Vuelve atrás SÓLO lo que <see cref="EnsureAsync"/> creó — el marcador decide: sin
    /// marcador no hay nada que deshacer y no se toca un estado que no es del despliegue.
    /// </summary>
    public async Task<bool> UndoAsync(string hostname, int port, CancellationToken ct)
    {
        var markerPath = MarkerPath(hostname, port);
        var marker = await ops.ReadTextAsync(markerPath, ct);

        if (marker is null)
        {
            return false;
        }

        var vhostName = VhostName(hostname, port);
        var vhostPath = SitesAvailable + "/" + vhostName + ".conf";
        var facts = marker.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n').Select(l => l.Trim()).ToHashSet(StringComparer.Ordinal);

        // Primero el sitio, después el módulo: un a2dismod con el vhost propio todavía activo
        // lo dejaría con directivas SSL sin módulo.
        if (facts.Contains(SiteEnabledByUs))
        {
            var disabled = await ops.RunProbeAsync("a2dissite " + vhostName + ".conf", ct);

            if (disabled.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"No se pudo desactivar el vhost creado por el despliegue (a2dissite devolvió {disabled.ExitCode}).");
            }
        }

        // The vhost file is removed whenever a marker exists, even if the site was never enabled;
        // with rm -f a missing file is not an error.
        var removed = await ops.RunProbeAsync("rm -f " + Quote(vhostPath), ct);

        if (removed.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"No se pudo borrar el vhost creado por el despliegue (rm devolvió {removed.ExitCode}).");
        }

        // While another vhost this plugin created still has SSLEngine on, the module stays: the fact
        // passes to that vhost's marker, so the last undo turns the module off.
        if (facts.Contains(ModSslEnabledByUs)
            && (await ops.RunProbeAsync(HandOverModSslCommand(markerPath), ct)).ExitCode != 0)
        {
            var off = await ops.RunProbeAsync("a2dismod ssl", ct);

            if (off.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"No se pudo devolver mod_ssl a su estado anterior (a2dismod devolvió {off.ExitCode}).");
            }
        }

        // The marker is deleted last and its exit code is ignored, so any earlier failure leaves
        // the marker in place and a later undo can try again.
        await ops.RunProbeAsync("rm -f " + Quote(markerPath), ct);
        return true;
    }

    /// <summary>
    /// Borra sólo el marcador, sin deshacer nada de lo anotado. Traga sus propios errores,
    /// salvo la cancelación.
    /// </summary>
    public async Task ForgetAsync(string hostname, int port, CancellationToken ct)
    {
        try
        {
            await ops.RunProbeAsync("rm -f " + Quote(MarkerPath(hostname, port)), ct);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Best-effort: el llamador ignora el resultado.
        }
    }

    /// <summary>
    /// ¿Hace falta una directiva Listen para este puerto? Se mira en ports.conf,
    /// apache2.conf, conf-enabled y sites-enabled — un puerto ya declarado en cualquiera de
    /// ellos no se vuelve a declarar.
    /// </summary>
    private async Task<bool> NeedsListenAsync(int port, CancellationToken ct)
    {
        var declared = await ops.RunProbeAsync(ListenDeclaredCommand(port), ct);
        return declared.ExitCode != 0;
    }

    public static string ListenDeclaredCommand(int port) =>
        "grep -REq '^[[:space:]]*Listen[[:space:]]+(\\[[^]]*\\]:|[0-9.]+:)?"
        + port.ToString(CultureInfo.InvariantCulture)
        + "([[:space:]]|$)' /etc/apache2/ports.conf /etc/apache2/apache2.conf "
        + "/etc/apache2/conf-enabled /etc/apache2/sites-enabled";

    private static string VhostContent(
        string hostname,
        int port,
        CertificateFileSet files,
        bool needsListen,
        bool chainPresent)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("# Generado por Orbit CLM al aprovisionar el endpoint TLS de este destino.\n");
        builder.Append("# Lo crea y lo borra el plugin: si el despliegue falla, el rollback lo deshace.\n");

        if (needsListen)
        {
            builder.Append("Listen " + port.ToString(CultureInfo.InvariantCulture) + "\n");
        }

        // The vhost binds *:port whatever the address in the dump, so Serves checks only name and
        // port.
        builder.Append("<VirtualHost *:" + port.ToString(CultureInfo.InvariantCulture) + ">\n");
        builder.Append("    ServerName " + hostname + "\n");
        builder.Append("    SSLEngine on\n");
        builder.Append("    SSLCertificateFile " + files.CertPath + "\n");
        builder.Append("    SSLCertificateKeyFile " + files.KeyPath + "\n");

        if (chainPresent)
        {
            builder.Append("    SSLCertificateChainFile " + files.ChainPath + "\n");
        }

        builder.Append("</VirtualHost>\n");
        return builder.ToString();
    }

    /// <summary>
    /// Appends the mod_ssl fact to the first other marker in sites-available; exits non-zero when there
    /// is none.
    /// </summary>
    private static string HandOverModSslCommand(string markerPath) =>
        "for m in " + SitesAvailable + "/orbit-clm-*.clmprov; do [ -f \"$m\" ] && [ \"$m\" != " + Quote(markerPath)
        + " ] && echo " + ModSslEnabledByUs + " >> \"$m\" && exit 0; done; exit 1";

    public static string MarkerPath(string hostname, int port) =>
        SitesAvailable + "/" + VhostName(hostname, port) + ".clmprov";

    /// <remarks>
    /// El puerto va en el nombre: dos destinos con el mismo hostname y puertos distintos
    /// necesitan vhosts distintos, y el marcador tiene que poder decidir el rollback de cada
    /// uno por separado.
    /// </remarks>
    public static string VhostName(string hostname, int port)
    {
        var safe = new System.Text.StringBuilder("orbit-clm-");
        // Starting as true stops a dash from being added right after the "orbit-clm-" prefix.
        var lastWasDash = true;

        foreach (var ch in (hostname ?? string.Empty).Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.')
            {
                safe.Append(ch);
                lastWasDash = ch == '-';
                continue;
            }

            // Each run of other characters collapses into a single dash, so "a b_c" becomes
            // "a-b-c".
            if (!lastWasDash)
            {
                safe.Append('-');
                lastWasDash = true;
            }
        }

        return safe.ToString().Trim('.', '-') + "-" + port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Wraps the value in single quotes for the shell and rewrites each embedded quote as '\'' so
    /// it cannot end the quoting early.
    /// </summary>
    private static string Quote(string value) =>
        "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
}
