/*
 * Tracks usage per day and pool under UsageKey in three maps. The first holds locally measured
 * time added by Record, the second minutes the server has accepted, and the third a system time
 * set only through Restore. Restore reloads saved values, Accept merges server totals while
 * keeping the larger value, and Clear empties all three maps.
 */
using System.Collections.Generic;
using System.Linq;

namespace Gates.Core;

/// <summary>
/// On-device usage accounting. Accepted totals keep the maximum the server has reported.
/// </summary>
public readonly record struct UsageKey(string DateKey, string Pool)
{
    public string DateKey { get; init; } = DateKey;
    public string Pool { get; init; } = Pool;
}

public sealed class UsageLedger
{
    private readonly Dictionary<UsageKey, TimeSpan> _time = new();
    private readonly Dictionary<UsageKey, int> _accepted = new();
    private readonly Dictionary<UsageKey, TimeSpan> _system = new();

    public IReadOnlyDictionary<UsageKey, int> Counters
        => _time.ToDictionary(item => item.Key, item => (int)item.Value.TotalMinutes);
    public IReadOnlyDictionary<UsageKey, int> Accepted => _accepted;

    public void Record(UsageKey key, TimeSpan elapsed)
    {
        if (elapsed <= TimeSpan.Zero) return;
        _time[key] = _time.GetValueOrDefault(key) + elapsed;
    }

    public long SystemSeconds(UsageKey key) => (long)_system.GetValueOrDefault(key).TotalSeconds;
    public int SystemMinutes(UsageKey key) => (int)_system.GetValueOrDefault(key).TotalMinutes;

    public void Restore(UsageKey key, long seconds, int acceptedMinutes, long systemSeconds = 0)
    {
        // A zero or negative system value leaves any existing entry unchanged, while measured and
        // accepted values are overwritten and clamped at zero.
        if (systemSeconds > 0) _system[key] = TimeSpan.FromSeconds(systemSeconds);
        _time[key] = TimeSpan.FromSeconds(Math.Max(0, seconds));
        _accepted[key] = Math.Max(0, acceptedMinutes);
    }

    public long Seconds(UsageKey key) => (long)_time.GetValueOrDefault(key).TotalSeconds;
    public int Minutes(UsageKey key) => (int)_time.GetValueOrDefault(key).TotalMinutes;

    public void Clear()
    {
        _time.Clear();
        _accepted.Clear();
        _system.Clear();
    }

    public void Accept(IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> accepted)
    {
        foreach (var (dateKey, pools) in accepted)
        foreach (var (pool, minutes) in pools)
        {
            var key = new UsageKey(dateKey, pool);
            // Keeping the maximum means a lower or stale server report cannot shrink an accepted
            // total.
            _accepted[key] = Math.Max(_accepted.GetValueOrDefault(key), minutes);
        }
    }
}
