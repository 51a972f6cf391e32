namespace Agent.Crypto;

/// <summary>What this host could seal the vault with, reported beside the level it is sealed with.</summary>
public static class VaultProtectionCapabilityProbe
{
    /// <summary>
    /// The strongest level this host offers: "Tpm" when a TPM protector can be had, otherwise "Os" on
    /// Windows and "File" elsewhere. A vault already at "Tpm" is not probed: nothing is stronger.
    /// </summary>
    public static string Probe(string level) =>
        level == "Tpm" ? level : AgentSecretStoreFactory.BestAvailableProtector().ProtectionLevel;
}
