using System;

namespace Gates.Core;

/// <summary>How many safety releases were used on a day, and until when the current one runs.</summary>
public sealed record SafetyReleaseState(string DateKey, int UsedToday, DateTimeOffset? Until);

/// <summary>A short release that can be started a limited number of times per day.</summary>
public static class SafetyRelease
{
    public const int PerDay = 1;
    public static readonly TimeSpan Length = TimeSpan.FromMinutes(15);

    /// <summary>
    /// A different day key gives the full allowance. Max keeps an overused count from going below
    /// zero.
    /// </summary>
    public static int RemainingToday(SafetyReleaseState state, string todayKey) =>
        string.Equals(state.DateKey, todayKey, StringComparison.Ordinal) ? Math.Max(0, PerDay - state.UsedToday) : PerDay;

    public static bool IsRunning(SafetyReleaseState state, DateTimeOffset now) =>
        state.Until is { } until && until > now;

    public static bool CanStart(SafetyReleaseState state, string todayKey, DateTimeOffset now, bool allowed = true) =>
        allowed && RemainingToday(state, todayKey) > 0 && !IsRunning(state, now);

    /// <summary>
    /// Start does not check CanStart, so callers check it first. A new day key restarts the count
    /// at 1.
    /// </summary>
    public static SafetyReleaseState Start(SafetyReleaseState state, string todayKey, DateTimeOffset now) =>
        new(todayKey, string.Equals(state.DateKey, todayKey, StringComparison.Ordinal) ? state.UsedToday + 1 : 1, now + Length);

    /// <summary>
    /// Only the end time is cleared, so an ended release still uses up that day's allowance.
    /// </summary>
    public static SafetyReleaseState End(SafetyReleaseState state) => state with { Until = null };
}
