using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// Pauta del arranque desacoplado.
/// </summary>
public sealed record ReprofileActivationOptions(TimeSpan LaunchGrace)
{
    /// <summary>
    /// Fifteen seconds is the default grace allowed after launching the detached helper.
    /// </summary>
    public static ReprofileActivationOptions Default { get; } = new(TimeSpan.FromSeconds(15));
}
