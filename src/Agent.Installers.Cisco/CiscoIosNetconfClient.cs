using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Renci.SshNet;

namespace Agent.Installers.Cisco;

/// <summary>
/// Cliente NETCONF sobre SSH contra Cisco IOS/IOS-XE (Renci.SshNet.NetConfClient, subsystem "netconf").
///
/// Instala el certificado enviando `crypto pki import ... pkcs12 terminal` por `edit-config` con el
/// cli-config-data-block del YANG nativo de IOS. La huella que sirve el equipo se obtiene con una conexión
/// TLS de prueba al host:puerto del destino (ver ServedCertificateProbe).
/// </summary>
public sealed class CiscoIosNetconfClient : ICiscoIosNetconfClient
{
    public Task ImportPkcs12Async(CiscoIosConnection conn, string trustpoint, string pkcs12Base64, string passphrase, CancellationToken ct)
    {
        // Blocks a name that would split the CLI line or inject another command; an empty or null
        // name passes.
        if (!string.IsNullOrEmpty(trustpoint) && trustpoint.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new ArgumentException("El nombre del trustpoint no puede contener espacios ni caracteres de control.", nameof(trustpoint));

        using var netconf = new NetConfClient(conn.Host, conn.Username, conn.Password);
        // Verification happens before credentials are used for any RPC.
        CiscoHostKey.ConnectVerified(netconf, conn.Host, conn.HostKeyFingerprint);
        try
        {
            var script = new StringBuilder();
            script.Append($"crypto pki trustpoint {trustpoint}\n");
            script.Append("enrollment terminal\n");
            script.Append("exit\n");
            // The passphrase is hex, so it cannot break the command into extra tokens.
            script.Append($"crypto pki import {trustpoint} pkcs12 terminal password {passphrase}\n");
            // Unlike the ASA path, the base64 goes as a single line.
            script.Append(pkcs12Base64).Append('\n');
            // "quit" ends the terminal-mode PKCS#12 input.
            script.Append("quit\n");

            var doc = new XmlDocument();
            // The script is XML-escaped so characters like < or & in it cannot alter the RPC
            // envelope.
            doc.LoadXml("""
                <rpc message-id="1" xmlns="urn:ietf:params:xml:ns:netconf:base:1.0"><edit-config><target><running/></target><config><cli-config-data-block xmlns="http://cisco.com/ns/yang/ned/ios">
                """ + SecurityElement.Escape(script.ToString()) + """
                </cli-config-data-block></config></edit-config></rpc>
                """);
            netconf.SendReceiveRpc(doc);
        }
        finally
        {
            // Runs even when the RPC throws, so the NETCONF session is never left open.
            netconf.Disconnect();
        }
        return Task.CompletedTask;
    }

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);

    public Task TestConnectionAsync(CiscoIosConnection conn, CancellationToken ct)
    {
        // Cancellation is only checked here; Connect itself is synchronous.
        ct.ThrowIfCancellationRequested();
        using var netconf = new NetConfClient(conn.Host, conn.Username, conn.Password);
        CiscoHostKey.ConnectVerified(netconf, conn.Host, conn.HostKeyFingerprint);
        netconf.Disconnect();
        return Task.CompletedTask;
    }
}
