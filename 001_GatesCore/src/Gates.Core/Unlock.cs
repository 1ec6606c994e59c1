/*
 * Works out when a cluster next becomes usable under a compiled policy. Next scans the windows
 * that have not yet ended, earliest start first, and returns the first open one with minutes left.
 * That result is either available now or opening later, with a day label from Day; if no window
 * qualifies, the result is Never.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Gates.Core;

public sealed record Unlock(
    UnlockState State,
    DateTimeOffset? At = null,
    string? Zone = null,
    string? ZoneName = null,
    string? Day = null,
    int? Minutes = null)
{
    public static Unlock Never { get; } = new(UnlockState.Never);
}

public static class UnlockTime
{
    public static Unlock Next(
        CompiledPolicy policy,
        string cluster,
        DateTimeOffset now,
        IReadOnlyDictionary<string, int>? usedToday = null)
    {
        if (string.IsNullOrEmpty(cluster) || AppGroups.IsAlwaysShut(cluster)) return Unlock.Never;

        var key = DateKey(now, policy.TimeZoneIdentifier);
        // usedToday is passed only for windows whose date key matches today's in the policy zone,
        // so windows on other days are judged without today's usage.
        foreach (var window in policy.Windows.Where(window => window.End > now).OrderBy(window => window.Start))
        {
            if (window.DeviceLocked || !window.Postures.TryGetValue(cluster, out var posture) || !posture.IsOpen) continue;
            var left = policy.EffectiveMinutesLeft(window, cluster, window.DateKey == key ? usedToday : null);
            if (left == 0) continue;
            // A window that has started but not ended counts as available now; a later window
            // carries its start, zone and relative day label.
            return window.Start <= now
                ? new Unlock(UnlockState.Available, Minutes: left)
                : new Unlock(UnlockState.OpensAt, window.Start, window.Zone, window.ZoneName,
                    Day(window.Start, now, policy.TimeZoneIdentifier), left);
        }
        return Unlock.Never;
    }

    public static string Day(DateTimeOffset at, DateTimeOffset now, string timeZoneIdentifier)
    {
        var day = PolicyTime.Convert(at, timeZoneIdentifier).Date;
        var today = PolicyTime.Convert(now, timeZoneIdentifier).Date;
        // Days are compared in the policy zone: now Monday 23:00 and at Tuesday 01:00 gives 1,
        // "tomorrow"; two or more days, or a negative gap, gives the weekday name.
        return (day - today).Days switch
        {
            0 => "today",
            1 => "tomorrow",
            _ => day.DayOfWeek.ToString()
        };
    }

    private static string DateKey(DateTimeOffset value, string timeZoneIdentifier)
        => PolicyTime.Convert(value, timeZoneIdentifier).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
