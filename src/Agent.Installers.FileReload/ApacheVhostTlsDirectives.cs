using System.Text.RegularExpressions;

namespace Agent.Installers.FileReload;

/// <summary>The TLS directives one Apache <c>VirtualHost</c> already carries.
///
/// <para>Rewriting replaces the certificate and key directives where they stand, drops the chain
/// directive, and appends whatever is missing immediately before the <c>&lt;/VirtualHost&gt;</c> it was
/// read from.</para></summary>
public sealed record VhostTlsDirectives
{
    public VhostTlsDirectives(string? CertificateFile, string? CertificateKeyFile, string? CertificateChainFile, string? OrbitCertificateName)
    {
        this.CertificateFile = CertificateFile;
        this.CertificateKeyFile = CertificateKeyFile;
        this.CertificateChainFile = CertificateChainFile;
        this.OrbitCertificateName = OrbitCertificateName;
    }
    public string? CertificateFile { get; init; }

    /// <summary>The matching <c>SSLCertificateKeyFile</c>. <c>null</c> when the vhost names a
    /// certificate but no key -- the rewrite must then supply both.</summary>
    public string? CertificateKeyFile { get; init; }

    /// <summary>The intermediates file, which belongs to the PREVIOUS certificate's chain and is removed
    /// by the rewrite.</summary>
    public string? CertificateChainFile { get; init; }

    /// <summary>The certificate name this installation recorded in the vhost marker comment, or
    /// <c>null</c> when there is none.</summary>
    public string? OrbitCertificateName { get; init; }
}

public static class ApacheVhostTlsDirectives
{
    /// <summary>
    /// The comment that records which certificate this installation wrote into a vhost. Preservation
    /// compares the certificate NAME that follows it, never the comment as a whole.
    /// </summary>
    public const string MarkerPrefix = "# orbit-clm-cert:";

    /// <summary>
    /// The whole line must be the directive and one whitespace-free value. A quoted path containing
    /// spaces, or a trailing comment, does not match and is kept untouched.
    /// </summary>
    private static Regex Directive(string name) => new(
        @"^(?<indent>\s*)" + Regex.Escape(name) + @"\s+(?<value>\S+)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static VhostTlsDirectives? Read(string configText, int startLine)
    {
        var block = BlockOf(configText, startLine);
        if (block is null)
        {
            return null;
        }

        string? cert = null, key = null, chain = null, marker = null;
        foreach (var line in block.Lines)
        {
            // The checks run in order and only one is taken per line. A repeated directive keeps
            // its last value.
            var certMatch = CertFile.Match(line);
            if (certMatch.Success)
            {
                cert = certMatch.Groups["value"].Value;
            }
            else
            {
                var keyMatch = KeyFile.Match(line);
                if (keyMatch.Success)
                {
                    key = keyMatch.Groups["value"].Value;
                }
                else
                {
                    var chainMatch = ChainFile.Match(line);
                    if (chainMatch.Success)
                    {
                        chain = chainMatch.Groups["value"].Value;
                    }
                    else if (line.TrimStart().StartsWith(MarkerPrefix, StringComparison.Ordinal))
                    {
                        var trimmed = line.TrimStart();
                        // A marker with nothing after the prefix reads as null below, the same as
                        // no marker.
                        marker = trimmed[MarkerPrefix.Length..].Trim();
                    }
                }
            }
        }

        return new VhostTlsDirectives(cert, key, chain, string.IsNullOrEmpty(marker) ? null : marker);
    }

    /// <summary>
    /// Replaces the block's certificate directives wherever they stand, then ensures they exist --
    /// appending before the closing tag when the vhost named no certificate at all -- and records the
    /// installation marker the same way.
    ///
    /// <para>Lines outside the block are kept as they are.</para></summary>
    public static string Rewrite(
        string configText,
        int startLine,
        string certificateFile,
        string certificateKeyFile,
        string orbitCertificateName)
    {
        // The file's own line ending.
        var ending = configText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

        var block = BlockOf(configText, startLine)
            ?? throw new InvalidOperationException(
                $"La línea {startLine} ya no abre un <VirtualHost>. La configuración cambió entre el " +
                "volcado del servidor y esta escritura, y reescribir el bloque más cercano le cambiaría el " +
                "certificado a un sitio que nadie nombró.");

        var indent = IndentOf(block.Lines);
        var rewritten = new List<string>();
        var certWritten = false;
        var keyWritten = false;
        var markerWritten = false;
        foreach (var line in block.Lines)
        {
            if (CertFile.IsMatch(line))
            {
                // Only the first occurrence is replaced; later duplicates are dropped, so Apache
                // sees one certificate directive.
                if (!certWritten)
                {
                    rewritten.Add(indent + "SSLCertificateFile " + certificateFile);
                    certWritten = true;
                }
            }
            else if (KeyFile.IsMatch(line))
            {
                if (!keyWritten)
                {
                    rewritten.Add(indent + "SSLCertificateKeyFile " + certificateKeyFile);
                    keyWritten = true;
                }
            }
            else if (!ChainFile.IsMatch(line))
            {
                if (line.TrimStart().StartsWith(MarkerPrefix, StringComparison.Ordinal))
                {
                    if (!markerWritten)
                    {
                        rewritten.Add(indent + "# orbit-clm-cert: " + orbitCertificateName);
                        markerWritten = true;
                    }
                }
                else
                {
                    rewritten.Add(line);
                }
            }
        }

        var added = new List<string>();
        if (!markerWritten)
        {
            added.Add(indent + "# orbit-clm-cert: " + orbitCertificateName);
        }
        if (!certWritten)
        {
            added.Add(indent + "SSLCertificateFile " + certificateFile);
        }
        if (!keyWritten)
        {
            added.Add(indent + "SSLCertificateKeyFile " + certificateKeyFile);
        }
        // Inserting at Count - 1 puts the additions just above the closing tag, which BlockOf
        // guarantees is the last line of the block.
        rewritten.InsertRange(rewritten.Count - 1, added);

        var all = new List<string>(block.All);
        // The block is spliced into the line list by position, so every line outside it is kept in
        // place.
        all.RemoveRange(block.FirstIndex, block.Lines.Count);
        all.InsertRange(block.FirstIndex, rewritten);
        return string.Join(ending, all);
    }

    private sealed record Block(IReadOnlyList<string> All, int FirstIndex, IReadOnlyList<string> Lines);

    /// <summary>The block is the tag's own line through its first closing tag.
    ///
    /// <para>Nesting is not handled: Apache does not nest <c>VirtualHost</c> sections.</para></summary>
    private static Block? BlockOf(string configText, int startLine)
    {
        var all = configText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();
        var index = startLine - 1;
        // startLine is 1-based. A line that no longer opens a VirtualHost yields null, and Rewrite
        // refuses rather than guessing a nearby block.
        if (index < 0 || index >= all.Count || !OpensVirtualHost.IsMatch(all[index]))
        {
            return null;
        }

        for (var end = index; end < all.Count; end++)
        {
            if (ClosesVirtualHost.IsMatch(all[end]))
            {
                return new Block(all, index, all.GetRange(index, end - index + 1));
            }
        }

        // An opening tag with no closing tag is treated the same as a missing block.
        return null;
    }

    /// <summary>The indentation already used inside the block, so an inserted directive leaves the
    /// file as orderly as the rest of it. Four spaces when the block gives nothing to copy.</summary>
    private static string IndentOf(IReadOnlyList<string> blockLines)
    {
        // The opening tag's own line is skipped, so an indented tag does not set the indent for
        // its contents. The first indented non-blank line wins.
        foreach (var line in blockLines.Skip(1))
        {
            if (line.Trim().Length == 0)
            {
                continue;
            }

            var indent = new string(line.TakeWhile(char.IsWhiteSpace).ToArray());
            if (indent.Length > 0)
            {
                return indent;
            }
        }

        return "    ";
    }

    private static readonly Regex OpensVirtualHost = new(
        @"^\s*<\s*VirtualHost\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ClosesVirtualHost = new(
        @"^\s*</\s*VirtualHost\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex CertFile = Directive("SSLCertificateFile");
    private static readonly Regex KeyFile = Directive("SSLCertificateKeyFile");
    private static readonly Regex ChainFile = Directive("SSLCertificateChainFile");
}
