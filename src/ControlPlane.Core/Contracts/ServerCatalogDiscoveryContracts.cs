using ControlPlane.Core.Security;

namespace ControlPlane.Core.Contracts;

/// <summary>Privilegio aplicado a la ejecución remota (reflejado en el adaptador).</summary>
public enum RemotePrivilegeMode
{
    /// <summary>Sin privilegio extra.</summary>
    None,

    /// <summary>Escalado no interactivo vía sudo.</summary>
    Sudo,

    /// <summary>Escalado no interactivo vía doas.</summary>
    Doas,
}

/// <summary>
/// Endpoint remoto tal como se configura una sesión SSH. El pin de huella es
/// obligatorio: sin él el canal es interceptable por un intermediario en la
/// red interna (confianza → confidencialidad → integridad). Una huella que
/// <see cref="SshHostKeyPin.Normalize"/> no acepta se rechaza antes de conectar.
/// </summary>
public sealed record RemoteEndpoint(
    string Host,
    int Port,
    string Username,
    string HostKeyFingerprint,
    string? Password = null,
    string? PrivateKeyPem = null,
    string? PrivateKeyPassphrase = null,
    RemotePrivilegeMode Privilege = RemotePrivilegeMode.None);

/// <summary>Resultado crudo de un comando remoto (sin interpretar salida).</summary>
public sealed record RemoteCommandResult(
    int ExitCode,
    string StandardOutput,
    string StandardError);

/// <summary>
/// La clave de host presentada no coincide con la huella fijada para ese host.
/// La causa pueden ser una re-imagen legítima o un man-in-the-middle: el motor
/// no distingue, y la conexión se aborta antes de autenticar si el pin falla
/// (ver <see cref="SshHostKeyPin"/>).
/// </summary>
public sealed class SshHostKeyMismatchException : Exception
{
    public SshHostKeyMismatchException(string host, string? presented, Exception? inner)
        : base($"La clave de host de {host} no coincide con la huella fijada.", inner)
        => PresentedFingerprint = presented;

    /// <summary>Huella que presentó el servidor, si hubo handshake.</summary>
    public string? PresentedFingerprint { get; }
}

/// <summary>
/// Normalización del pin (SHA-256 en base64; formato OpenSSH moderno
/// con prefijo `SHA256:` o base64 crudo).
/// </summary>
public static class SshHostKeyPin
{
    /// <summary>
    /// Compared case-insensitively, so "sha256:" and "SHA256:" are both stripped.
    /// </summary>
    private const string Prefix = "SHA256:";
    private const int Sha256Length = 32;

    public static string Normalize(string fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint))
            throw new ArgumentException(
                "No hay huella de clave de host fijada. Sin pin el canal SSH es interceptable por un intermediario en la red interna: no se conecta.",
                nameof(fingerprint));

        var normalized = fingerprint.Trim();
        if (normalized.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            normalized = normalized[Prefix.Length..];

        // OpenSSH prints the SHA-256 fingerprint without '=' padding, so padding is dropped.
        // Padded and unpadded copies of one pin then normalise to the same string.
        normalized = normalized.TrimEnd('=');

        // Checked after the prefix is removed. Base64 never contains ':', so a colon always means
        // the input is not a base64 SHA-256 pin.
        if (normalized.Contains(':', StringComparison.Ordinal))
            throw new ArgumentException(
                "La huella parece un fingerprint MD5 de OpenSSH (hexadecimal con dos puntos). MD5 está roto y aceptarlo sería degradar la verificación: usá el SHA-256 de `ssh-keygen -lf`.",
                nameof(fingerprint));

        // Padding is restored only for decoding. A 32-byte hash is 43 unpadded characters; 43 % 4
        // = 3, so one '=' is appended, giving 44.
        var remainder = normalized.Length % 4;
        var padded = remainder == 0 ? normalized : normalized + new string('=', 4 - remainder);
        // The buffer holds exactly 32 bytes. Longer input fails the decode and shorter input
        // yields written < 32, so both are rejected.
        if (!Convert.TryFromBase64String(padded, new byte[Sha256Length], out var written) || written != Sha256Length)
            throw new ArgumentException(
                $"La huella fijada no decodifica a {Sha256Length} bytes de SHA-256. Una huella truncada "
                + "o mal copiada compararía igual de bien contra cualquier servidor que comparta el prefijo.",
                nameof(fingerprint));

        // The result carries no prefix and no padding. Matches relies on this form for the pinned
        // side.
        return normalized;
    }

    public static bool Matches(string pinned, string? presented)
    {
        // An absent presented fingerprint never matches, so a handshake without a key cannot pass.
        if (string.IsNullOrEmpty(presented))
            return false;

        // The presented side is only trimmed and unpadded, not prefix-stripped, and the comparison
        // is ordinal because base64 is case-sensitive.
        return string.Equals(pinned, presented.Trim().TrimEnd('='), StringComparison.Ordinal);
    }
}

/// <summary>
/// Verificación de la clave de host contra una huella FIJADA: se acepta solo si
/// las huellas coinciden, y si no coincide la conexión se aborta antes de
/// autenticar, lanzando <see cref="SshHostKeyMismatchException"/>.
/// </summary>
public sealed class SshHostKeyVerification
{
    private readonly string pinned;

    public SshHostKeyVerification(string host, string pinnedFingerprint)
    {
        Host = host;
        // Normalising here makes a missing, MD5 or malformed pin throw when the verifier is built,
        // before any connection is attempted.
        pinned = SshHostKeyPin.Normalize(pinnedFingerprint);
    }

    public string Host { get; }

    /// <summary>True cuando la clave presentada igualó el pin.</summary>
    public bool Verified { get; private set; }

    /// <summary>
    /// Huella que presentó la clave (para el diagnóstico del abort), si hubo
    /// handshake.
    /// </summary>
    public string? Presented { get; private set; }

    /// <summary>
    /// Veredicto de una clave presentada: la acepta solo si su huella iguala la
    /// fijada (igualdad ordinal exacta).
    /// </summary>
    public bool Accept(string presentedFingerprint)
    {
        // Stored even on mismatch so the abort can report what the server offered.
        Presented = presentedFingerprint;
        Verified = SshHostKeyPin.Matches(pinned, presentedFingerprint);
        return Verified;
    }

    /// <summary>
    /// Aborta el handshake si el pin no se verificó: ninguna clave de host fue
    /// presentada, o la presentada difiere de la fijada.
    /// </summary>
    public void EnsureVerified()
    {
        // Verified starts false, so this also throws when Accept was never called.
        if (!Verified)
            throw new SshHostKeyMismatchException(Host, Presented, null);
    }
}

/// <summary>
/// Observa el certificado que sirve un endpoint TLS delegando en
/// <see cref="ServedCertificateProbe"/>.
/// </summary>
public sealed class TlsServedEndpointObserver : IServedEndpointObserver
{
    public Task<ServedCertificateObservation> ObserveAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.ObserveAsync(host, port, ct);
}
