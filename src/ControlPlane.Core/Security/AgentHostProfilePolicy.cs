using System.Linq;

namespace ControlPlane.Core.Security;

/// <summary>
/// Advisory host-profile sanitation and vault anchor shape checks.
/// </summary>
public static class AgentHostProfilePolicy
{
    /// <summary>Maximum stored operating-system label length.</summary>
    public const int MaximumOperatingSystemLength = 80;
    /// <summary>Required audit-chain head length (hex SHA-256).</summary>
    public const int AuditHeadLength = 64;
    /// <summary>Maximum stored agent version string length.</summary>
    public const int MaximumAgentVersionLength = 40;
    /// <summary>Maximum stored installed-plugin profile length.</summary>
    public const int MaximumPluginProfileLength = 40;
    /// <summary>
    /// Returns a shape-valid copy carrying only the bounded, actually-reported fields, or an empty
    /// descriptor with an Unknown level for an absent one. The OS label is
    /// length- rather than vocabulary-bounded; the level and runtime are
    /// vocabulary-bounded; the anchor and capability are shape-validated or dropped. No
    /// failure rejects enrolment.
    /// </summary>
    public static AgentHostProfileDescriptor Normalise(AgentHostProfileDescriptor? descriptor)
    {
        if (descriptor is null)
        {
            return new AgentHostProfileDescriptor(null, AgentVaultProtectionLevel.Unknown);
        }

        // Whitespace-only becomes null. Trimming before the length check keeps padding from using
        // the 80-character budget; a 100-character label keeps its first 80.
        string? operatingSystem = string.IsNullOrWhiteSpace(descriptor.OperatingSystem)
            ? null
            : descriptor.OperatingSystem.Trim();
        if (operatingSystem is not null && operatingSystem.Length > MaximumOperatingSystemLength)
        {
            operatingSystem = operatingSystem[..MaximumOperatingSystemLength];
        }

        // The match is ordinal, so "tpm" becomes Unknown.
        string level = AgentVaultProtectionLevel.All.Contains(descriptor.VaultProtectionLevel, StringComparer.Ordinal)
            ? descriptor.VaultProtectionLevel
            : AgentVaultProtectionLevel.Unknown;

        return new AgentHostProfileDescriptor(
            operatingSystem,
            level,
            NormaliseAnchor(descriptor.VaultAnchor),
            NormaliseCapability(descriptor.VaultProtectionCapable),
            descriptor.TransportTrialPending,
            Clamp(descriptor.AgentVersion, MaximumAgentVersionLength),
            AgentRuntimeKey.All.Contains(descriptor.Runtime, StringComparer.Ordinal) ? descriptor.Runtime : null,
            Clamp(descriptor.InstalledPluginProfile, MaximumPluginProfileLength));
    }

    private static string? Clamp(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string trimmed = value.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }

    /// <summary>
    /// An absent capability stays null while an unrecognised one becomes Unknown, so "not reported"
    /// and "reported but unknown" stay distinct.
    /// </summary>
    private static string? NormaliseCapability(string? capable)
        => capable is null
            ? null
            : AgentVaultProtectionLevel.All.Contains(capable, StringComparer.Ordinal)
                ? capable
                : AgentVaultProtectionLevel.Unknown;

    private static AgentVaultAnchorDescriptor? NormaliseAnchor(AgentVaultAnchorDescriptor? anchor)
    {
        if (anchor is null)
        {
            return null;
        }

        // Any broken rule drops the whole anchor rather than repairing it. Generation starts at 1,
        // while audit sequence 0 is valid.
        if (anchor.Generation < 1 || anchor.AuditSequence < 0)
        {
            return null;
        }

        // AuditHead is null-checked anyway because deserialised input can carry null. Hex digits
        // of either case are accepted.
        if (anchor.AuditHead is null
            || anchor.AuditHead.Length != AuditHeadLength
            || !anchor.AuditHead.All(Uri.IsHexDigit))
        {
            return null;
        }

        return anchor;
    }
}
