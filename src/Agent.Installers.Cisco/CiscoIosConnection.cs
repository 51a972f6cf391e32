namespace Agent.Installers.Cisco;

/// <summary>Conexión Cisco IOS/IOS-XE: NETCONF sobre SSH para instalar el certificado (ver ICiscoIosNetconfClient). `HostKeyFingerprint` es la huella SHA-256 esperada de la clave de host (ver CiscoHostKey).</summary>
public sealed record CiscoIosConnection(string Host, string Username, string Password)
{
    /// <summary>
    /// Null or an unusable value is left to SshHostKeyVerification to reject.
    /// </summary>
    public string? HostKeyFingerprint { get; init; }
}
