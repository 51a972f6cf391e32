/*
 * Inclusive bounds for discovery scan intervals in minutes: 5 up to 10080, which is seven days,
 * with a default of 1440. A claim batch size is also defined.
 */
namespace ControlPlane.Core.Domain;

public static class DiscoveryScanSchedulePolicy
{
    public const int MinimumIntervalMinutes = 5;
    public const int MaximumIntervalMinutes = 10080;
    public const int DefaultIntervalMinutes = 1440;
    public const int ClaimBatchSize = 100;

    public static bool IsValidInterval(int value) =>
        value is >= MinimumIntervalMinutes and <= MaximumIntervalMinutes;
}
