/*
 * Declares immutable records that describe a plugin target type: its connection methods, ports,
 * capabilities and key prefixes, with each config or credential field given as a FieldSpec.
 */
using System.Collections.Generic;

namespace ControlPlane.Core.Contracts.Plugins;

public sealed record FieldSpec(string Key, string Label, FieldKind Kind, bool Required, IReadOnlyList<string> StorageKeys, IReadOnlyList<string> VaultKeys, bool AsLines, string Help);
/// <summary>
/// Record equality compares each list member with that list's own Equals, which for arrays and
/// List&lt;T&gt; is by reference.
/// </summary>
public sealed record TargetTypeManifest(
    string Code,
    string DisplayName,
    IReadOnlyList<ConnectionMethod> ConnectionMethods,
    IReadOnlyList<FieldSpec> ConfigFields,
    IReadOnlyList<FieldSpec> CredentialFields,
    IReadOnlyList<int> Ports,
    IReadOnlyList<PluginCapability> Capabilities,
    IReadOnlyList<string> CertificateFormats,
    string VaultKeyPrefix,
    string StateKeyPrefix,
    IReadOnlyList<string> SupportedPlatforms,
    string RequiredPrivileges,
    string ValidationStrategy,
    string RollbackStrategy);
