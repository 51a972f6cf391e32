using System.Globalization;
using System.Text;

namespace Agent.Installers.FileReload;

/// <summary>
/// Reads the output of <c>nginx -T</c>: every file nginx loaded, each after its
/// <c># configuration file PATH:</c> header, and the <c>server</c> blocks declared in them.
/// </summary>
/// <remarks>
/// <para>Each file is tokenised on its own, as nginx parses it: <c>#</c> starts a comment, quotes group a
/// word, and <c>;</c>, <c>{</c> and <c>}</c> end a directive or open and close a block. A <c>server</c>
/// block's own <c>server_name</c> and <c>listen</c> directives are read; nested blocks are skipped, and a
/// <c>server</c> directive ending in <c>;</c> (as in an <c>upstream</c>) is not a block.</para>
/// </remarks>
public static class NginxConfigDump
{
    private const string FileHeader = "# configuration file ";

    /// <summary>An empty or missing dump gives an empty result.</summary>
    public static NginxDump Parse(string? dump)
    {
        var files = new List<string>();
        var blocks = new List<NginxServerBlock>();
        string? file = null;
        var text = new StringBuilder();
        foreach (var line in (dump ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // Text ahead of the first header belongs to no file and is ignored.
            if (line.StartsWith(FileHeader, StringComparison.Ordinal) && line.EndsWith(':'))
            {
                if (file is not null)
                    ReadFile(file, text.ToString(), blocks);
                file = line[FileHeader.Length..^1];
                if (!files.Contains(file, StringComparer.Ordinal))
                    files.Add(file);
                text.Clear();
            }
            else if (file is not null)
                text.Append(line).Append('\n');
        }

        if (file is not null)
            ReadFile(file, text.ToString(), blocks);
        return new NginxDump(files, blocks);
    }

    private static void ReadFile(string file, string text, List<NginxServerBlock> blocks)
    {
        // One entry per open block: the names and ports of a server block, null for any other block.
        var open = new Stack<(List<string> Names, List<int> Ports)?>();
        var words = new List<string>();
        foreach (var token in Tokens(text))
        {
            if (token is ";" or "{" or "}")
            {
                var current = open.Count > 0 ? open.Peek() : null;
                if (token == "{")
                    open.Push(words is ["server"] ? (new List<string>(), new List<int>()) : null);
                else if (token == "}" && open.Count > 0 && open.Pop() is { } done)
                    blocks.Add(new NginxServerBlock(done.Names.FirstOrDefault(), done.Names.Skip(1).ToList(), done.Ports, file));
                else if (token == ";" && current is { } server && words.Count > 1)
                {
                    if (words[0] == "server_name")
                        server.Names.AddRange(words.Skip(1).Where(n => n.Length > 0));
                    else if (words[0] == "listen" && PortOf(words[1]) is { } port && !server.Ports.Contains(port))
                        server.Ports.Add(port);
                }

                words.Clear();
            }
            else
                words.Add(token);
        }
    }

    /// <summary>
    /// The port of a <c>listen</c> address: <c>443</c>, <c>127.0.0.1:9443</c>, <c>[::]:443</c> and
    /// <c>*:8443</c> name it; an address alone such as <c>127.0.0.1</c> or <c>[::1]</c> means 80, as in
    /// nginx; a <c>unix:</c> socket has none.
    /// </summary>
    private static int? PortOf(string address)
    {
        if (address.StartsWith("unix:", StringComparison.OrdinalIgnoreCase))
            return null;
        var colon = address.LastIndexOf(':');
        var port = colon > address.LastIndexOf(']') ? address[(colon + 1)..]
            : address.All(char.IsAsciiDigit) ? address : "80";
        return int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p is > 0 and <= 65535
            ? p : null;
    }

    /// <summary>
    /// Words with their quotes removed, and each <c>;</c>, <c>{</c> and <c>}</c> as a token of its own.
    /// A backslash keeps the next character inside a word.
    /// </summary>
    private static IEnumerable<string> Tokens(string text)
    {
        var word = new StringBuilder();
        var inWord = false;
        char? quote = null;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                word.Append(text[++i]);
                inWord = true;
            }
            else if (quote is not null)
            {
                if (c == quote) quote = null;
                else word.Append(c);
            }
            else if (c is '"' or '\'')
            {
                quote = c;
                inWord = true;
            }
            else if (c == '#' && !inWord)
            {
                while (i + 1 < text.Length && text[i + 1] != '\n') i++;
            }
            else if (char.IsWhiteSpace(c) || c is ';' or '{' or '}')
            {
                if (inWord) yield return word.ToString();
                word.Clear();
                inWord = false;
                if (!char.IsWhiteSpace(c)) yield return c.ToString();
            }
            else
            {
                word.Append(c);
                inWord = true;
            }
        }

        if (inWord) yield return word.ToString();
    }
}
