namespace Agent.Installers.Cisco;

/// <summary>Conexión a un dispositivo Cisco (ASA SSH + enable password). `HostKeyFingerprint` es la huella SHA-256 esperada de la clave de host SSH de este aparato (ver CiscoHostKey).</summary>
public sealed record CiscoConnection(string Host, string Username, string Password, string EnablePassword)
{
    /// <summary>
    /// Null or an unusable value is left to SshHostKeyVerification to reject.
    /// </summary>
    public string? HostKeyFingerprint { get; init; }
}
