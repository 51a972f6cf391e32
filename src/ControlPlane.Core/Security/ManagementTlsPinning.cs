using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace ControlPlane.Core.Security;

/// <summary>
/// Validación TLS de las conexiones de gestión saliente (Orbit/ArgusBackup).
///
/// Hasta esta v3.1 esos HttpClient se armaban con <c>new HttpClient()</c> SIN
/// <c>ServerCertificateCustomValidationCallback</c>, así que el handshake
/// tomaba la validación de cadena por defecto: en caliente, esos clientes
/// confían en CUALQUIER certificado (incluido un serving cert cualquiera,
/// p.ej. un CN=localhost de desarrollo) con tal de que la cadena sea válida.
/// Eso deja el endpoint de gestión expuesto a esa impersonación cuando se
/// saca al borde público.
///
/// Este helper reemplaza ese patrón:
/// - No inventa un pin: si NO hay huella configurada, se aplica la validación
///   de cadena por defecto y se emite un WARN una sola vez por conexión.
/// - Si HAY huella SHA-256 del certificado de gestión configurada, se exige
///   que coincida; si no coincide, se rechaza.
/// </summary>
public static class ManagementTlsPinning
{
    /// <summary>
    /// Crea un <see cref="HttpClientHandler"/> con validación de servidor:
    /// pin por huella SHA-256 si viene una no vacía, si no, WARN una sola vez.
    /// </summary>
    public static HttpClientHandler CreateHandler(
        string? managementCertThumbprint, string connectionName) =>
        new()
        {
            ServerCertificateCustomValidationCallback = BuildCallback(
                managementCertThumbprint, connectionName)
        };

    /// <summary>
    /// Construye el callback de validación de certificado de servidor.
    /// Expuesto aparte del <see cref="CreateHandler"/> para poder ejercitarlo
    /// en pruebas sin abrir sockets.
    /// </summary>
    public static Func<HttpRequestMessage, System.Security.Cryptography.X509Certificates.X509Certificate2?,
            System.Security.Cryptography.X509Certificates.X509Chain?, System.Net.Security.SslPolicyErrors, bool>
        BuildCallback(string? managementCertThumbprint, string connectionName)
    {
        // The pin is normalized once, when the callback is built. Changing the configured value
        // later does not affect handlers that already exist.
        var pinned = NormalizeThumbprint(managementCertThumbprint);

        return (_, cert, _, errors) =>
        {
            if (pinned is null)
            {
                // Sin huella configurada NO se puede distinguir impersonación:
                // se mantiene la postura heredada (confianza por defecto) para
                // no bloquear el laboratorio, pero se deja registro.
                if (Warned.TryAdd(connectionName, 0))
                {
                    // Warned is static and keyed by connectionName. This message prints once per
                    // name for the life of the process, not once per handler or request.
                    WarnSink(
                        $"Conexión de gestión '{connectionName}' sin huella de "
                        + "certificado fijada: se acepta cualquier certificado "
                        + "TLS (postura de laboratorio, AR-2). Configurá la "
                        + "huella SHA-256 del certificado de gestión para "
                        + "anclarlo.");
                }
                // Without a pin, the connection is accepted only if platform chain validation
                // reported no errors.
                return errors == System.Net.Security.SslPolicyErrors.None;
            }

            if (cert is null)
            {
                return false;
            }

            // This is SHA-256 over the full DER certificate as 64 uppercase hex characters, the
            // same format NormalizeThumbprint produces.
            var actual = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(cert.RawData));

            // With a pin, the fingerprint alone decides and errors is not consulted.
            // FixedTimeEquals returns false when the lengths differ, so a pin that is not 64 hex
            // characters never matches.
            return System.Security.Cryptography.CryptographicOperations
                .FixedTimeEquals(
                    Encoding.ASCII.GetBytes(actual),
                    Encoding.ASCII.GetBytes(pinned));
        };
    }

    /// <summary>
    /// Normaliza una huella SHA-256: solo hex, en mayúsculas (sin separadores
    /// tipo ':' ni espacios). null/vacía/sin hex es null (sin pin).
    /// </summary>
    public static string? NormalizeThumbprint(string? thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            return null;
        }

        // Only hex digits are kept; colons, spaces and every other character are dropped. For
        // example, "ab:cd 01" becomes "ABCD01".
        var hex = new string(thumbprint.Where(Uri.IsHexDigit).ToArray());

        return hex.Length == 0 ? null : hex.ToUpperInvariant();
    }

    /// <summary>Emite el WARN. Cableado a stderr por defecto; reemplazable en
    /// pruebas mediante <see cref="WarnSink"/>.</summary>
    public static Action<string> WarnSink { get; set; } = static message =>
        Console.Error.WriteLine(message);

    private static readonly ConcurrentDictionary<string, byte> Warned = new();
}
