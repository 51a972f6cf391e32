using System.Security.Cryptography;
using ControlPlane.Core.Contracts;


namespace Agent.Crypto;
/// <summary>
/// Picks the vault directory and the master-key protector for that vault; the vault itself decides
/// which protection it was sealed with.
/// </summary>
public static class AgentSecretStoreFactory
{
    public static ISecretStore Create(string vaultDirectory) 
    {
        var resolved=ResolveVaultDirectory(vaultDirectory);
        return new OrbitVault(resolved, ProtectorFor(resolved), null);
    }
    /// <summary>
    /// El protector que TOCA PARA ESTE VAULT. El nivel de protección registrado en el vault
    /// manda sobre el SO: abrirlo con otro protector dejaría sus entradas inaccesibles.
    /// Si el vault no tiene nivel registrado (primera vez), se usa el mejor nivel que este
    /// sistema ofrece.
    /// </summary>
    public static IMasterKeyProtector ProtectorFor(string vaultDirectory)
    {
        // Resolved first so the reseal target and the recorded level are read from the same
        // absolute directory that Create opens.
        var resolved=ResolveVaultDirectory(vaultDirectory);
        var wantedLevel=
            // el destino de un re-sellado en curso manda SOBRE la huella: en mitad del
            // cambio, la llave ya está envuelta con él aunque la huella diga otro
            OrbitVault.ReadResealTarget(resolved)
            ?? OrbitVault.ReadSealedProtectionLevel(resolved);

        if (wantedLevel!=null)
            return ProtectorForLevel(wantedLevel);

        // Only reached when the vault records no level, so the choice never overrides an existing
        // seal.
        return BestAvailableProtector();
    }
    public static IMasterKeyProtector ProtectorForLevel(string level)
    {
        switch(level){
            case "Tpm":return OperatingSystem.IsWindows()
                        ?new WindowsCngTpmProtector(null,true)
                        :new Tpm2SystemdCredsProtector(null,null);
            case "Os":return new DpapiMasterKeyProtector();
            case "File":return new FileMasterKeyProtector();
            // An unknown level fails instead of falling back, since any other protector could not
            // unwrap the key.
            default:throw new CryptographicException(
                $"El vault dice estar sellado con '{level}', que no es un protector conocido. "+
                "No se abre con otro: eso dejaría sus entradas inaccesibles sin decirlo.");
        }
    }

    /// <summary>
    /// A TPM protector is preferred; when TryCreate yields null, Windows falls back to DPAPI and
    /// other systems to the File protector.
    /// </summary>
    public static IMasterKeyProtector BestAvailableProtector() =>
        (OperatingSystem.IsWindows()
            ? WindowsCngTpmProtector.TryCreate(null,true)
            : Tpm2SystemdCredsProtector.TryCreate(null,null))
        ??CreateProtector(OperatingSystem.IsWindows());

    public static IMasterKeyProtector CreateProtector(bool isWindows) =>
        isWindows?new DpapiMasterKeyProtector():new FileMasterKeyProtector();

    /// <summary>
    /// Relative paths are anchored to the application's base directory, not the current working
    /// directory, so the vault location does not depend on where the process was started.
    /// </summary>
    public static string ResolveVaultDirectory(string vaultDirectory)=>
        Path.GetFullPath(Path.IsPathFullyQualified(vaultDirectory)
            ?vaultDirectory
            :Path.Combine(AppContext.BaseDirectory,vaultDirectory));
}
