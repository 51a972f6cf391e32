/*
 * Tests a transport trial against a runtime configuration file in a temporary folder. A trial is
 * begun while the file holds one configuration, and the file is then overwritten with the
 * candidate. The tests check three outcomes. Rolling back restores what was there before the
 * earliest unproven trial. Committing makes the candidate the copy used to repair a corrupted
 * file. An unusable backup in the ".previous" file is never copied over the live file.
 */
using Agent.Transport;

namespace Agent.Tests;

public sealed class TransportTrialTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes recursively, so
    /// configuration and backup files never carry over between tests.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("trial-").FullName;

    internal string ConfigPath => Path.Combine(folder, "agent.runtime.json");

    /// <summary>A runtime configuration the host can load, naming the given transport mode.</summary>
    internal static string Config(string mode) =>
        """{"Agent":{"AgentId":"00000000-0000-0000-0000-000000000000","HubUrl":"https://localhost:5099/agents","VaultDirectory":"vault","Transport":{"Mode":"MODE","OrbitRelay":{"RelayUrl":"wss://localhost:7443/relay"}}}}"""
            .Replace("MODE", mode);

    /// <summary>A trial begun from a direct configuration, with the relay written as the transport on trial.</summary>
    internal TransportTrial BeginRelayTrial()
    {
        // Begin runs while the file still holds the direct configuration, so that is the copy the
        // trial keeps; the relay is written only afterwards, as the candidate being tried.
        File.WriteAllText(ConfigPath, Config("DirectMtls"));
        var trial = new TransportTrial(ConfigPath);
        trial.Begin();
        File.WriteAllText(ConfigPath, Config("OrbitRelay"));
        return trial;
    }

    [Fact]
    public void RollBackRestoresTheConfigurationFromBeforeTheFirstOfTwoTrials()
    {
        BeginRelayTrial();
        // A second order before the first was proven: its own copy would be the unproven relay.
        new TransportTrial(ConfigPath).Begin();
        // The second relay differs only in its port (8443 instead of 7443), so the assertions can
        // tell a restore of the direct configuration apart from a restore of either relay.
        File.WriteAllText(ConfigPath, Config("OrbitRelay").Replace("7443", "8443"));

        // A new TransportTrial object performs the rollback, so the pending state and the saved
        // copy must be found through the file path rather than kept in the object that began the
        // trial.
        new TransportTrial(ConfigPath).RollBack();

        Assert.Equal(Config("DirectMtls"), File.ReadAllText(ConfigPath));
        Assert.False(new TransportTrial(ConfigPath).IsPending);
    }

    [Fact]
    public void CommitMakesTheTrialConfigurationTheLastKnownGood()
    {
        var trial = BeginRelayTrial();
        var committed = 0;
        trial.Committed += () => committed++;

        trial.Commit();
        // Truncating the file into invalid JSON after the commit means the only way to get a
        // readable file back is to restore the committed copy.
        File.WriteAllText(ConfigPath, "{ cut short");

        Assert.Equal(1, committed);
        Assert.False(trial.IsPending);
        // Restored, followed by the file holding the relay configuration, shows that Commit
        // replaced the last-known-good copy with the trial configuration.
        Assert.Equal(RuntimeConfigurationRecovery.Restored, trial.RestoreLastKnownGoodIfUnreadable());
        Assert.Equal(Config("OrbitRelay"), File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void AnUnreadableBackupIsLeftAsItIs()
    {
        File.WriteAllText(ConfigPath, "{ cut short");
        // The backup parses as JSON, but its AgentId is not a GUID, so it is not accepted as a
        // loadable configuration.
        File.WriteAllText(ConfigPath + ".previous", """{"Agent":{"AgentId":"not-a-guid"}}""");

        Assert.Equal(RuntimeConfigurationRecovery.BackupUnusable, new TransportTrial(ConfigPath).RestoreLastKnownGoodIfUnreadable());
        // The broken live file is kept byte for byte when the backup is refused.
        Assert.Equal("{ cut short", File.ReadAllText(ConfigPath));
    }

    public void Dispose() => Directory.Delete(folder, recursive: true);
}
