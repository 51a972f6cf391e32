namespace ControlPlane.Core.Security;

/// <summary>Protection levels the agent reports for its sealed vault.</summary>
public static class AgentVaultProtectionLevel
{
    /// <summary>No protection level reported.</summary>
    public const string Unknown = "Unknown";
    /// <summary>File-backed vault at best.</summary>
    public const string File = "File";
    /// <summary>OS-protected DPAPI/Keychain vault.</summary>
    public const string Os = "Os";
    /// <summary>TPM-sealed vault.</summary>
    public const string Tpm = "Tpm";
    /// <summary>Every defined level.</summary>
    public static readonly IReadOnlyList<string> All = [Unknown, File, Os, Tpm];
}

/// <summary>
/// Informational snapshot the agent reports while enrolling; <see cref="AgentHostProfilePolicy"/>
/// bounds and sanitises its values.
/// </summary>
public sealed record AgentHostProfileDescriptor(
    string? OperatingSystem,
    string VaultProtectionLevel,
    AgentVaultAnchorDescriptor? VaultAnchor = null,
    string? VaultProtectionCapable = null,
    bool? TransportTrialPending = null,
    string? AgentVersion = null,
    string? Runtime = null,
    string? InstalledPluginProfile = null);

/// <summary>Agent runtime vocabulary.</summary>
public static class AgentRuntimeKey
{
    /// <summary>win-x64</summary>
    public const string WindowsX64 = "win-x64";
    /// <summary>linux-x64</summary>
    public const string LinuxX64 = "linux-x64";
    /// <summary>Every defined runtime key.</summary>
    public static readonly string[] All = { WindowsX64, LinuxX64 };
}

/// <summary>Vault anchor the agent reports: key generation plus audit-chain position and head.</summary>
public sealed record AgentVaultAnchorDescriptor(long Generation, long AuditSequence, string AuditHead);
