namespace Orbit.Transport.Channels;

/// <summary>
/// El calendario con el que se reconecta el conectador al relay.
/// </summary>
public static class RelayReconnectSchedule
{
    /// <summary>Lo que debe durar una conexión para que cuente como estable.</summary>
    public static readonly TimeSpan MinimumStableConnection = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan[] Schedule =
    [
        TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)
    ];

    /// <summary>
    /// Failures 0 to 3 map to 0 s, 2 s, 10 s and 30 s; four or more failures wait one minute, so 0
    /// reconnects at once.
    /// </summary>
    public static TimeSpan DelayFor(int consecutiveFailures) =>
        consecutiveFailures >= Schedule.Length ? TimeSpan.FromMinutes(1) : Schedule[consecutiveFailures];

    /// <summary>
    /// A connection lasting at least 30 s resets the count to 0; a shorter one counts as another
    /// failure.
    /// </summary>
    public static int AfterConnection(int consecutiveFailures, TimeSpan lasted) =>
        lasted >= MinimumStableConnection ? 0 : consecutiveFailures + 1;
}
