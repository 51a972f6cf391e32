using System.Collections.Generic;

namespace ControlPlane.Core.Contracts.Plugins;

/// <summary>
/// One plugin's declared identity and what it can operate on.
/// </summary>
public sealed record PluginManifest(
    string PluginId,
    string Name,
    PluginMaturity Maturity,
    IReadOnlyList<TargetTypeManifest> TargetTypes);
