using System;
using System.IO;
using Agent.Enrollment;

namespace Agent.Transport;

/// <summary>
/// What <see cref="TransportTrial.RestoreLastKnownGoodIfUnreadable"/> found and did.
/// </summary>
public enum RuntimeConfigurationRecovery
{
    /// <summary>The runtime configuration can be loaded; nothing was touched.</summary>
    NotNeeded,

    /// <summary>It could not be loaded and the last known good copy took its place.</summary>
    Restored,

    /// <summary>It could not be loaded and there is no last known good copy.</summary>
    NoBackup,

    /// <summary>Neither it nor the last known good copy can be loaded; both are left as they are.</summary>
    BackupUnusable,
}

/// <summary>
/// The transport trial of one runtime configuration file. Its state lives on disk beside the file,
/// so every instance made for the same path (the host's startup, the worker, the set-transport
/// handler) sees the same trial, and a trial outlives a restart of the process:
/// <c>&lt;file&gt;.previous</c> is the last known good configuration and <c>&lt;file&gt;.trial</c>
/// marks a trial as pending.
/// </summary>
public sealed class TransportTrial(string runtimeConfigurationPath) : ITransportTrial
{
    private readonly string path = Path.GetFullPath(runtimeConfigurationPath);

    private string LastKnownGood => path + ".previous";

    private string Marker => path + ".trial";

    public event Action? Committed;

    public bool IsPending => File.Exists(Marker);

    /// <summary>
    /// Opens a trial before the configuration is rewritten. The configuration in force becomes the
    /// last known good one, unless a trial is already pending: that one was never proven, so the
    /// copy from before it is kept.
    /// </summary>
    public void Begin()
    {
        if (!IsPending) Copy(path, LastKnownGood);
        File.WriteAllText(Marker, DateTimeOffset.UtcNow.ToString("O"));
    }

    public void Commit()
    {
        if (!IsPending) return;
        Copy(path, LastKnownGood);
        File.Delete(Marker);
        Committed?.Invoke();
    }

    public void RollBack()
    {
        if (!IsPending) return;
        if (File.Exists(LastKnownGood)) Copy(LastKnownGood, path);
        File.Delete(Marker);
    }

    /// <summary>
    /// Run before the host reads the configuration: a file the host cannot load (missing, cut short
    /// or invalid) is replaced by the last known good copy when that one loads, which also ends any
    /// pending trial.
    /// </summary>
    public RuntimeConfigurationRecovery RestoreLastKnownGoodIfUnreadable()
    {
        if (AgentRuntimeConfigurationReader.CanBeLoadedByTheHost(path)) return RuntimeConfigurationRecovery.NotNeeded;
        if (!File.Exists(LastKnownGood)) return RuntimeConfigurationRecovery.NoBackup;
        if (!AgentRuntimeConfigurationReader.CanBeLoadedByTheHost(LastKnownGood)) return RuntimeConfigurationRecovery.BackupUnusable;
        Copy(LastKnownGood, path);
        File.Delete(Marker);
        return RuntimeConfigurationRecovery.Restored;
    }

    /// <summary>
    /// Copies through a temporary file in the destination's folder and one rename, so a reader sees
    /// the old file or the new one, never half of it. File.Copy keeps the source's owner-only mode.
    /// </summary>
    private static void Copy(string source, string destination)
    {
        var temporary = $"{destination}.{Guid.NewGuid():N}.tmp";
        File.Copy(source, temporary);
        File.Move(temporary, destination, overwrite: true);
    }
}
