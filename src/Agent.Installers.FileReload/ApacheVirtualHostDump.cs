using System.Globalization;
using System.Text.RegularExpressions;

namespace Agent.Installers.FileReload;

/// <summary>
/// Un virtual host tal como lo lista <c>apache2ctl -S</c>.
/// </summary>
/// <remarks>
/// <para><paramref name="Address"/> es lo que Apache enseña en la columna de dirección
/// (<c>*</c>, <c>_default_</c> o una IP concreta); para los namevhost de un bloque es la
/// dirección del encabezado, o <c>*</c> si no hubo encabezado.</para>
/// </remarks>
public sealed record ApacheVirtualHost(
    string Address,
    int Port,
    string ServerName,
    IReadOnlyList<string> Aliases,
    string ConfigFile,
    int ConfigLine);

/// <summary>
/// Convierte la salida de <c>apache2ctl -S</c> en vhosts que el plugin puede razonar.
/// </summary>
/// <remarks>
/// <para>La salida no es JSON ni un formato estable que Apache prometa: es un volcado
/// indentado de texto libre. Esta clase tolera las líneas que no entiende y sólo interpreta
/// la parte que sí — por eso es pura y se puede probar contra volcados capturados.</para>
/// </remarks>
public static class ApacheVirtualHostDump
{
    private static readonly Regex Simple = new Regex(
        @"^(?<addr>\S+):(?<port>\d{1,5})\s+(?<name>\S+)\s+\((?<file>.+):(?<line>\d+)\)\s*$",
        RegexOptions.Compiled);

    private static readonly Regex NameVirtualHostHeader = new Regex(
        @"^(?<addr>\S+):(?<port>\d{1,5})\s+is a NameVirtualHost\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// A namevhost line is indented under its header and carries its own port, which may differ
    /// from the header's port; the record keeps this port, not the header's.
    /// </summary>
    private static readonly Regex NameVhost = new Regex(
        @"^\s+port\s+(?<port>\d{1,5})\s+namevhost\s+(?<name>\S+)\s+\((?<file>.+):(?<line>\d+)\)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// An alias line names no vhost, so it belongs to the namevhost just before it.
    /// </summary>
    private static readonly Regex Alias = new Regex(
        @"^\s+alias\s+(?<name>\S+)\s*$",
        RegexOptions.Compiled);

    // Una línea de dos puntos en columna cero cierra el listado de vhosts e inicia otro
    // ("Syntax OK", "ServerRoot:", "Mutex ..."...). Se prueba al final, después de los
    // patrones del listado.
    private static readonly Regex EndOfSection = new Regex(@"^\S+:\s", RegexOptions.Compiled);

    /// <summary>
    /// Multiline lets ^ and $ anchor on each line, so a ServerRoot line is found anywhere in the
    /// dump, even outside the vhost section.
    /// </summary>
    private static readonly Regex ServerRootLine = new Regex(
        @"^ServerRoot:\s*""(?<path>[^""]*)""\s*$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    public static IReadOnlyList<ApacheVirtualHost> Parse(string dump)
    {
        var vhosts = new List<ApacheVirtualHost>();

        if (string.IsNullOrWhiteSpace(dump))
        {
            return vhosts;
        }

        var inSection = false;
        string? currentAddress = null;
        List<string>? currentAliases = null;

        // Normalizing CRLF first means a dump captured on Windows splits into the same lines as
        // one captured on Linux.
        foreach (var raw in dump.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.TrimEnd();

            if (line.Length == 0)
            {
                continue;
            }

            // Lines before this header, such as warnings printed ahead of the listing, are never
            // interpreted.
            if (line.StartsWith("VirtualHost configuration:", StringComparison.Ordinal))
            {
                inSection = true;
                continue;
            }

            if (!inSection)
            {
                continue;
            }

            // The alias pattern is tried first because an indented alias line would otherwise
            // reach the end-of-section test.
            var aliasMatch = Alias.Match(line);

            if (aliasMatch.Success)
            {
                // An alias with no namevhost before it in the same block is dropped, since
                // currentAliases is null after a header or a simple vhost.
                currentAliases?.Add(aliasMatch.Groups["name"].Value);
                continue;
            }

            var nameVhostMatch = NameVhost.Match(line);

            if (nameVhostMatch.Success)
            {
                // The record keeps this list by reference, so aliases added later still reach the
                // vhost already stored in the result.
                currentAliases = [];
                vhosts.Add(new ApacheVirtualHost(
                    Address: currentAddress ?? "*",
                    Port: int.Parse(nameVhostMatch.Groups["port"].Value, CultureInfo.InvariantCulture),
                    ServerName: nameVhostMatch.Groups["name"].Value,
                    Aliases: currentAliases,
                    ConfigFile: nameVhostMatch.Groups["file"].Value,
                    ConfigLine: int.Parse(nameVhostMatch.Groups["line"].Value, CultureInfo.InvariantCulture)));
                continue;
            }

            // El servidor por defecto de un bloque vuelve a aparecer como namevhost: se salta
            // para no contarlo dos veces.
            if (line.TrimStart().StartsWith("default server ", StringComparison.Ordinal))
            {
                continue;
            }

            var namedHeader = NameVirtualHostHeader.Match(line);

            if (namedHeader.Success)
            {
                // Los namevhost de abajo pertenecen a este encabezado hasta que aparezca otro.
                currentAddress = namedHeader.Groups["addr"].Value;
                currentAliases = null;
                continue;
            }

            var simpleMatch = Simple.Match(line);

            if (simpleMatch.Success)
            {
                currentAddress = null;
                currentAliases = null;
                vhosts.Add(new ApacheVirtualHost(
                    Address: simpleMatch.Groups["addr"].Value,
                    Port: int.Parse(simpleMatch.Groups["port"].Value, CultureInfo.InvariantCulture),
                    ServerName: simpleMatch.Groups["name"].Value,
                    Aliases: [],
                    ConfigFile: simpleMatch.Groups["file"].Value,
                    ConfigLine: int.Parse(simpleMatch.Groups["line"].Value, CultureInfo.InvariantCulture)));
                continue;
            }

            // This test comes last because header and simple vhost lines also start with
            // "something:" at column zero and would otherwise close the section early.
            if (EndOfSection.IsMatch(line))
            {
                inSection = false;
            }
        }

        return vhosts;
    }

    /// <summary>
    /// El directorio del que cuelgan las rutas relativas de la configuración (certificado,
    /// clave, includes), tal como lo declara el servidor en el mismo volcado. Nulo si el
    /// volcado no lo trae.
    /// </summary>
    public static string? ServerRoot(string dump)
    {
        if (dump is null)
        {
            return null;
        }

        var match = ServerRootLine.Match(dump);

        return match.Success ? match.Groups["path"].Value : null;
    }

    /// <summary>
    /// ¿Algún virtual host de ese puerto sirve este nombre, por su ServerName o por uno de
    /// sus alias?
    /// </summary>
    public static bool Serves(IEnumerable<ApacheVirtualHost> vhosts, string hostname, int port)
    {
        var wanted = Normalize(hostname);

        if (wanted.Length == 0)
        {
            return false;
        }

        return vhosts.Any(v =>
            v.Port == port
            && (NameMatches(v.ServerName, wanted)
                || v.Aliases.Any(a => NameMatches(a, wanted))));
    }

    private static bool NameMatches(string candidate, string normalizedWanted)
    {
        var left = Normalize(candidate);

        if (left.Length == 0)
        {
            return false;
        }

        if (string.Equals(left, normalizedWanted, StringComparison.Ordinal))
        {
            return true;
        }

        // Un comodín `*.dominio` cubre cualquier nombre que termine en `.dominio`, pero no al
        // dominio desnudo.
        if (!left.StartsWith("*.", StringComparison.Ordinal))
        {
            return false;
        }

        // Substring(1) keeps the leading dot: "*.example.org" becomes ".example.org", so
        // "a.example.org" matches while "example.org" and "badexample.org" do not.
        var suffix = left.Substring(1);

        // Because only the suffix is compared, deeper names also match: "a.b.example.org" is
        // covered by "*.example.org".
        return normalizedWanted.Length > suffix.Length
            && normalizedWanted.EndsWith(suffix, StringComparison.Ordinal);
    }

    private static string Normalize(string? value) =>
        value?.Trim().TrimEnd('.').ToLowerInvariant() ?? string.Empty;
}
