using System;

namespace Agent.Transport;

/// <summary>
/// A transport written by order of the control plane that is not yet proven: it is committed once an
/// episode stays up on it, or rolled back to the last known good runtime configuration.
/// </summary>
public interface ITransportTrial
{
    /// <summary>
    /// Whether a transport is on trial; read anew on every call.
    /// </summary>
    bool IsPending { get; }

    /// <summary>
    /// Raised by <see cref="Commit"/> on this instance once the transport on trial is confirmed.
    /// </summary>
    event Action? Committed;

    /// <summary>
    /// Confirms the transport on trial: its configuration becomes the last known good one.
    /// </summary>
    void Commit();

    /// <summary>
    /// Puts the last known good runtime configuration back in place of the transport on trial.
    /// </summary>
    void RollBack();
}
