namespace ControlPlane.Core.Domain;

/// <summary>
/// Renewal rules. Pure rules, no IO, no side-effects.
/// </summary>
public static class CertificateRenewalPolicy
{
    public const int MinimumLeadDays = 3;
    public const int MaximumLeadDays = 365;
    public const int DefaultLeadDays = 15;

    public static bool IsValidLeadDays(int value) => value is >= MinimumLeadDays and <= MaximumLeadDays;

    /// <summary>
    /// Resolves the global lead time from the configured value,
    /// clamping it into the allowable [3, 365] range. Missing or unparseable
    /// values fall back to the default of 15 days.
    /// </summary>
    public static int ResolveGlobalLeadDays(string? configured)
    {
        // Parsing uses the current culture. Out-of-range numbers are clamped, so "1" gives 3. An
        // overflowing or empty value gives 15.
        if (!int.TryParse(configured, out var days)) return DefaultLeadDays;
        return Math.Clamp(days, MinimumLeadDays, MaximumLeadDays);
    }
}
