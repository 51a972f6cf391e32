using ControlPlane.Core.Contracts;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Agent.Installers.Cisco;

/// <summary>
/// Verificación de la clave de host SSH de un aparato Cisco contra la huella fijada en la conexión del
/// destino (ver <c>SshHostKeyVerification</c>).
/// </summary>
internal static class CiscoHostKey
{
    /// <summary>
    /// Appended to errors raised when the pinned fingerprint is rejected.
    /// </summary>
    internal const string ComoObtenerLaHuella =
        "Cargá la «Huella SHA-256 de la clave de host» en la conexión del destino. Obtenela del propio " +
        "aparato por consola (`show crypto key mypubkey rsa` en el ASA / IOS-XE) o con " +
        "`ssh-keyscan -t rsa,ecdsa,ed25519 HOST | ssh-keygen -lf -` desde una red en la que confíes. No la " +
        "copies de lo que presente una sesión sin verificar: si hay un intermediario, ésa es su clave y no " +
        "la del aparato.";

    /// <summary>
    /// Conecta <paramref name="client"/> y verifica su clave de host contra
    /// <paramref name="pinnedFingerprint"/>. <paramref name="host"/> identifica al objetivo en el error;
    /// no modifica la verificación.
    /// </summary>
    public static void ConnectVerified(BaseClient client, string host, string? pinnedFingerprint)
    {
        SshHostKeyVerification verification;
        try
        {
            // The pin is checked before any socket opens, so a rejected pin fails without
            // contacting the device.
            verification = new SshHostKeyVerification(host, pinnedFingerprint);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidOperationException(
                $"No se abre la sesión SSH con el destino Cisco '{host}': {ex.Message} {ComoObtenerLaHuella}", ex);
        }
        // SSH.NET refuses the session when CanTrust stays false, which surfaces as an exception
        // from Connect.
        EventHandler<HostKeyEventArgs> handler = (_, e) => e.CanTrust = verification.Accept(e.FingerPrintSHA256);
        client.HostKeyReceived += handler;
        try
        {
            try
            {
                client.Connect();
            }
            catch (Exception ex) when (!verification.Verified && ex is not OperationCanceledException)
            {
                // Mientras la clave no quedó verificada, una falla de conexión se informa como discrepancia de
                // huella; un error posterior a la verificación se propaga tal cual.
                throw new SshHostKeyMismatchException(host, verification.Presented, ex);
            }
            // A Connect that returns without an exception still has to prove the key was accepted.
            verification.EnsureVerified();
        }
        finally
        {
            // Detaching the handler keeps this verification from judging later connects on the
            // same client.
            client.HostKeyReceived -= handler;
        }
    }
}
