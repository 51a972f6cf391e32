using System.Text.Json;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>
/// Configuración de un destino de instalación "recargar un servicio que lee archivos".
/// </summary>
public sealed record FileReloadConnection(
    string? CertPath,
    string? KeyPath,
    string? ChainPath,
    string? ReloadCommand)
{
    /// <summary>
    /// Case-insensitive matching lets camelCase keys such as "certPath" or "executionMode" bind to
    /// these properties, including the init-only ones outside the constructor.
    /// </summary>
    private static readonly JsonSerializerOptions VaultJsonOptions = new() { PropertyNameCaseInsensitive = true };

    public string? ConfigTestCommand { get; init; }

    /// <summary>
    /// <para>Opcional. <c>Local</c> o <c>Ssh</c>; vacío ⇒ <c>Local</c>. Ver
    /// <see cref="ResolvedExecutionMode"/>.</para>
    /// </summary>
    public string? ExecutionMode { get; init; }

    /// <summary>
    /// <para>
    /// Necesario sólo con <c>executionMode: Ssh</c>, y siempre distinto a
    /// <c>Hostname</c>: ése es el endpoint TLS que se verifica y puede ser otro servidor.
    /// </para>
    /// </summary>
    public string? ManagementHost { get; init; }

    /// <summary>
    /// <para>Puerto del <c>managementHost</c>. Vacío o inválido ⇒ <c>22</c>.</para>
    /// </summary>
    public string? ManagementPort { get; init; }

    /// <summary>
    /// <para>Usuario SSH. Sin él no se conecta.</para>
    /// </summary>
    public string? SshUsername { get; init; }

    /// <summary>
    /// <para>Huella SSH del <c>managementHost</c>.</para>
    /// </summary>
    public string? SshHostKeyFingerprint { get; init; }

    /// <summary>
    /// <para>Modo de elevación. Vacío ⇒ derivado — ver <see cref="ResolvedPrivilege"/>.</para>
    /// </summary>
    public string? PrivilegeMode { get; init; }

    public string? SshPassword { get; init; }

    public string? SshPrivateKeyPem { get; init; }

    public string? SshPrivateKeyPassphrase { get; init; }

    /// <summary>
    /// <para>Opcional. <c>true</c> o <c>false</c>; vacío ⇒ <c>false</c>. Ver
    /// <see cref="ShouldProvisionEndpoint"/>.</para>
    /// </summary>
    public string? ProvisionEndpoint { get; init; }

    /// <summary>
    /// Carpeta del certificado cuando no se declaró <see cref="CertPath"/>; el archivo se
    /// nombra por el certificado. Vacía ⇒ <see cref="CanonicalCertificatePaths.DefaultCertDirectory"/>.
    /// </summary>
    public string? CertDirectory { get; init; }

    /// <summary>
    /// Carpeta de la llave cuando no se declaró <see cref="KeyPath"/>. Vacía ⇒
    /// <see cref="CanonicalCertificatePaths.DefaultKeyDirectory"/>.
    /// </summary>
    public string? KeyDirectory { get; init; }

    /// <summary>
    /// Sin <see cref="CertPath"/> declarado, las rutas se derivan del certificado.
    /// </summary>
    public bool UsesCanonicalPaths => string.IsNullOrWhiteSpace(CertPath);

    /// <summary>
    /// <para>
    /// Interpreta <see cref="ProvisionEndpoint"/>: vacío ⇒ <c>false</c>; un valor desconocido
    /// es un error.
    /// </para>
    /// </summary>
    public bool ShouldProvisionEndpoint
    {
        get
        {
            // Input is trimmed and compared case-insensitively, so " YES " and "Sí" are both true.
            var value = ProvisionEndpoint?.Trim();
            if (string.IsNullOrEmpty(value))
                return false;

            if (Matches(value, "false", "0", "no", "off"))
                return false;
            if (Matches(value, "true", "1", "yes", "si", "sí", "on"))
                return true;

            // An unrecognised value throws instead of defaulting to false, so a typo never
            // silently skips provisioning.
            throw new InvalidOperationException(
                $"Valor '{value}' desconocido para el aprovisionamiento del endpoint. Los valores admitidos son " +
                "'true' y 'false' (vacío = false).");
        }
    }

    private static bool Matches(string value, params string[] options) =>
        options.Any(o => string.Equals(value, o, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// <para>Modo efectivo. Desconocido ⇒ error, no el default.</para>
    /// </summary>
    public FileReloadExecutionMode ResolvedExecutionMode
    {
        get
        {
            var value = ExecutionMode;
            // Unlike ProvisionEndpoint, this value is not trimmed, so " Ssh " or a value made only
            // of spaces is unknown and throws.
            if (string.IsNullOrEmpty(value))
                return FileReloadExecutionMode.Local;
            if (string.Equals(value, "Local", StringComparison.OrdinalIgnoreCase))
                return FileReloadExecutionMode.Local;
            if (string.Equals(value, "Ssh", StringComparison.OrdinalIgnoreCase))
                return FileReloadExecutionMode.Ssh;
            throw new InvalidOperationException(
                $"Modo de ejecución '{value}' desconocido para este destino. Los valores admitidos son 'Local' y 'Ssh'.");
        }
    }

    /// <summary>
    /// Sin host de administración no se puede hablar SSH, y <i>no se usa el
    /// <c>Hostname</c></i> del destino — ver <see cref="ManagementHost"/>.
    /// </summary>
    public RemoteEndpoint ToRemoteEndpoint()
    {
        // Both required values are checked before anything is built, so a missing host is reported
        // ahead of a missing user.
        if (string.IsNullOrWhiteSpace(ManagementHost))
            throw new InvalidOperationException(
                "El destino declara modo Ssh pero no tiene host de administración. No se usa el Hostname " +
                "del destino: ése es el endpoint TLS que se verifica y puede ser otro servidor.");
        if (string.IsNullOrWhiteSpace(SshUsername))
            throw new InvalidOperationException(
                "El destino declara modo Ssh pero no tiene usuario de administración.");

        // Any unparsable, zero, negative or above-65535 port falls back to 22. For example, "2222"
        // gives 2222, while "0", "70000", "abc" or empty give 22. int.TryParse accepts surrounding
        // spaces, so " 2200 " gives 2200.
        var port = int.TryParse(ManagementPort, out var p) && p is > 0 and <= 65535 ? p : 22;

        // Host and username are trimmed, but password and passphrase are kept exactly as given and
        // only treated as absent when empty. A key PEM that is only whitespace counts as absent.
        return new RemoteEndpoint(
            Host: ManagementHost.Trim(),
            Port: port,
            Username: SshUsername.Trim(),
            HostKeyFingerprint: SshHostKeyPin.Normalize(SshHostKeyFingerprint),
            Password: string.IsNullOrEmpty(SshPassword) ? null : SshPassword,
            PrivateKeyPem: string.IsNullOrWhiteSpace(SshPrivateKeyPem) ? null : SshPrivateKeyPem,
            PrivateKeyPassphrase: string.IsNullOrEmpty(SshPrivateKeyPassphrase) ? null : SshPrivateKeyPassphrase,
            Privilege: ResolvedPrivilege);
    }

    /// <summary>
    /// <para>
    /// Vacío ⇒ <c>None</c> para <c>root</c>, <c>Sudo</c> para el resto.
    /// </para>
    /// </summary>
    private RemotePrivilegeMode ResolvedPrivilege
    {
        get
        {
            var value = PrivilegeMode;
            // Only the exact, case-sensitive "root" skips elevation; "Root" or any other user
            // defaults to Sudo.
            if (string.IsNullOrEmpty(value))
                return string.Equals(SshUsername, "root", StringComparison.Ordinal)
                    ? RemotePrivilegeMode.None
                    : RemotePrivilegeMode.Sudo;

            if (string.Equals(value, "None", StringComparison.OrdinalIgnoreCase))
                return RemotePrivilegeMode.None;
            if (string.Equals(value, "Sudo", StringComparison.OrdinalIgnoreCase))
                return RemotePrivilegeMode.Sudo;

            throw new InvalidOperationException(
                $"Modo de privilegio '{value}' desconocido. Los valores admitidos son 'Sudo' y 'None'.");
        }
    }

    /// <summary>
    /// A JSON literal null returns null; malformed JSON throws JsonException.
    /// </summary>
    public static FileReloadConnection? FromVaultJson(string json) =>
        JsonSerializer.Deserialize<FileReloadConnection>(json, VaultJsonOptions);
}
