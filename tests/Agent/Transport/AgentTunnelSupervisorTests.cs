/*
 * Drives AgentTunnelSupervisor with scripted episodes and a recording delay function. The tests
 * check the backoff between episodes and whether an episode's outcome commits, rolls back or
 * leaves a transport trial. SuperviseAsync hands out episodes in order and cancels the host token
 * when the last one starts, so RunAsync returns. It records every delay except the StableEpisode
 * probation, whose task each test supplies. TransportTrialTests is reused for its temp config file
 * and trial helpers.
 */
using Agent.Transport;
using Microsoft.Extensions.Logging.Abstractions;

namespace Agent.Tests;

public sealed class AgentTunnelSupervisorTests : IDisposable
{
    private readonly TransportTrialTests files = new();

    /// <summary>
    /// Runs the given episodes in turn and stops the host when the last one starts. Returns the
    /// delays waited between episodes; the probation delay answers with <paramref name="probation"/>.
    /// </summary>
    private static async Task<List<TimeSpan>> SuperviseAsync(
        ITransportTrial trial, Task probation, params Func<Task<AgentEpisodeOutcome>>[] episodes)
    {
        using var host = new CancellationTokenSource();
        var delays = new List<TimeSpan>();
        var next = 0;
        await new AgentTunnelSupervisor(
            _ =>
            {
                // The token is cancelled before the last episode is returned, so the supervisor
                // stops after that episode instead of looping.
                if (next == episodes.Length - 1) host.Cancel();
                return episodes[next++]();
            },
            (span, ct) =>
            {
                // Probation is not recorded; a never-completing task keeps probation from ending,
                // while a completed one ends it at once.
                if (span == AgentTunnelSupervisor.StableEpisode) return probation;
                delays.Add(span);
                // The delay is recorded before this throw, so the wait after the final episode
                // still appears in the list.
                ct.ThrowIfCancellationRequested();
                return Task.CompletedTask;
            },
            () => DateTimeOffset.UnixEpoch, NullLogger<AgentTunnelSupervisor>.Instance, trial).RunAsync(host.Token);
        return delays;
    }

    private static Func<Task<AgentEpisodeOutcome>> Returns(AgentEpisodeOutcome outcome) => () => Task.FromResult(outcome);

    [Fact]
    public async Task EndedEpisodesAreReopenedAfterAGrowingDelayAndAnOrderAtOnceWithTheCountAfresh()
    {
        // Traced: Ended waits 2 s, the second Ended waits 10 s, and ClosedByOrder reopens with no
        // wait and resets the count. The final Ended therefore waits 2 s again, giving [2, 10, 2].
        var delays = await SuperviseAsync(new TransportTrial(files.ConfigPath), new TaskCompletionSource().Task,
            Returns(AgentEpisodeOutcome.Ended), Returns(AgentEpisodeOutcome.Ended), Returns(AgentEpisodeOutcome.ClosedByOrder),
            Returns(AgentEpisodeOutcome.Ended));

        Assert.Equal([TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(2)], delays);
    }

    [Fact]
    public async Task AFailedEpisodeRollsTheTrialBack()
    {
        var trial = files.BeginRelayTrial();

        await SuperviseAsync(trial, new TaskCompletionSource().Task,
            () => Task.FromException<AgentEpisodeOutcome>(new HttpRequestException("relay down")));

        Assert.False(trial.IsPending);
        // Rolling back rewrites the config to the DirectMtls contents it had before the trial.
        Assert.Equal(TransportTrialTests.Config("DirectMtls"), File.ReadAllText(files.ConfigPath));
    }

    [Fact]
    public async Task AKillSwitchIsRetriedAndLeavesTheTrialPending()
    {
        var trial = files.BeginRelayTrial();

        // A kill switch gets the ordinary first retry delay of 2 s and does not touch the trial.
        var delays = await SuperviseAsync(trial, new TaskCompletionSource().Task, Returns(AgentEpisodeOutcome.ClosedByKillSwitch));

        Assert.Equal([TimeSpan.FromSeconds(2)], delays);
        Assert.True(trial.IsPending);
    }

    [Fact]
    public async Task AnEpisodeThatStaysUpCommitsTheTrial()
    {
        var trial = files.BeginRelayTrial();
        var committed = new TaskCompletionSource();
        // The episode below waits for this event, so it stays up until the trial has committed.
        trial.Committed += committed.SetResult;

        // An already completed probation task lets the stable period elapse immediately.
        await SuperviseAsync(trial, Task.CompletedTask, async () =>
        {
            await committed.Task;
            return AgentEpisodeOutcome.Ended;
        });

        Assert.False(trial.IsPending);
        Assert.Equal(TransportTrialTests.Config("OrbitRelay"), File.ReadAllText(files.ConfigPath));
    }

    public void Dispose() => files.Dispose();
}
