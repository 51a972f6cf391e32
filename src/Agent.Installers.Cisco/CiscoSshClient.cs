using System.Text;
using Renci.SshNet;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cisco;

/// <summary>
/// Cliente sobre SSH contra Cisco ASA. Se abre UNA sola sesión (<c>CreateShellStream</c>) y todos los
/// comandos —enable, configure terminal, <c>crypto ca import</c>— se le mandan por ESA misma sesión,
/// escribiendo al PTY como en un shell interactivo.
/// </summary>
public sealed class CiscoSshClient : ICiscoSshClient
{
    public async Task ImportPkcs12Async(CiscoConnection conn, string trustpoint, string pkcs12Base64, string passphrase, CancellationToken ct)
    {
        // Rejects names that would split a CLI line; an empty or null name is allowed through.
        if (!string.IsNullOrEmpty(trustpoint) && trustpoint.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new ArgumentException("El nombre del trustpoint no puede contener espacios ni caracteres de control.", nameof(trustpoint));

        using var client = new SshClient(conn.Host, conn.Username, conn.Password);
        CiscoHostKey.ConnectVerified(client, conn.Host, conn.HostKeyFingerprint);
        try
        {
            // Terminal type, 200 columns, 50 rows, pixel size, 8192-byte buffer; 200 columns fit
            // the 64-character chunks.
            using var shell = client.CreateShellStream("clm", 200, 50, 1600, 1200, 8192);
            void SendLine(string line) => shell.WriteLine(line);

            SendLine("enable");
            // Falls back to the login password when the JSON has no enable password.
            SendLine(conn.EnablePassword ?? conn.Password);
            SendLine("configure terminal");
            SendLine($"crypto ca trustpoint {trustpoint}");
            SendLine("enrollment terminal");
            SendLine("exit");
            // The hex passphrase cannot contain spaces, so it stays a single argument.
            SendLine($"crypto ca import {trustpoint} pkcs12 {passphrase}");
            // 64-character lines, e.g. 130 characters go as 64, 64 and 2; an empty string sends no
            // lines.
            foreach (var chunk in Chunk(pkcs12Base64, 64))
                SendLine(chunk);
            // "quit" ends the pasted PKCS#12 input before leaving config mode.
            SendLine("quit");
            SendLine("end");
            SendLine("write memory");
            // The device logs out on "exit" only after running every line above; the read ends when it
            // closes the session. A cancellation during this wait throws, and the session is still disconnected.
            SendLine("exit");
            using var transcript = new MemoryStream();
            await shell.CopyToAsync(transcript, ct).WaitAsync(ct);
            // The device answers a line it refuses with "ERROR: …" or "% …" (after its prompt); any such
            // line fails the import.
            var refused = Encoding.UTF8.GetString(transcript.ToArray()).Split('\n').Select(l => l.Trim())
                .Where(l => l.Contains("ERROR:", StringComparison.Ordinal) || l.Contains("% ", StringComparison.Ordinal)).ToList();
            if (refused.Count > 0)
                throw new InvalidOperationException("El ASA rechazó la importación: " + string.Join(" | ", refused));
        }
        finally { client.Disconnect(); }
    }

    private static IEnumerable<string> Chunk(string s, int size)
    {
        for (var i = 0; i < s.Length; i += size)
            yield return s.Substring(i, Math.Min(size, s.Length - i));
    }

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);

    public Task TestConnectionAsync(CiscoConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var client = new SshClient(conn.Host, conn.Username, conn.Password);
        CiscoHostKey.ConnectVerified(client, conn.Host, conn.HostKeyFingerprint);
        // Runs a command so the test proves a working exec channel, not just authentication.
        try { using var cmd = client.RunCommand("show clock"); }
        finally { client.Disconnect(); }
        return Task.CompletedTask;
    }
}
