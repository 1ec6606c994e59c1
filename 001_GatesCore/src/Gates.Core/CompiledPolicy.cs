namespace Gates.Core;

/// <summary>
/// Compiled schedule policy for one child on one device: the timeline of
/// windows plus the snooze, limit and lock-screen settings that go with it.
/// </summary>
public sealed record CompiledPolicy(
    string Version,
    string KidId,
    string DeviceId,
    DateTimeOffset GeneratedAt,
    string TimeZoneIdentifier,
    IReadOnlyList<ScheduleWindow> Windows,
    LadderSettings Ladder,
    int SnoozesPerDay,
    int SnoozeLengthMinutes,
    string? AssignmentId = null,
    bool DontBlock = false,
    IReadOnlyList<ScheduleWindow>? ReminderWindows = null)
{
    public int? SnoozesPerWeek { get; init; }

    public int? SnoozeResetWeekday { get; init; }

    /// <summary>Seconds from lock-screen show until snooze unlocks.</summary>
    public int SnoozeEligibilitySeconds { get; init; } = 60;

    /// <summary>When false, hold safety-release rungs (Gate Off) are never offered on this device.</summary>
    public bool SafetyReleaseAllowed { get; init; } = true;

    /// <summary>Per-web-group controls for this child.</summary>
    public WebsiteControls WebsiteControls { get; init; } = WebsiteControls.Disabled;

    /// <summary>Friendly text by control key for the device to put on the
    /// screen, so lock wording stays in one place.</summary>
    public IReadOnlyDictionary<string, string> LockScreenMessages { get; init; } =
        new Dictionary<string, string>();

    public const string WindowsTotalPool = "__windowsTotal";

    /// <summary>Platform whose whole-device daily limit applies; only
    /// "windows" is evaluated here.</summary>
    public string? DeviceLimitPlatform { get; init; }

    /// <summary>The whole-device daily-usage limit, per date and platform.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, DayLimit>> DeviceDayLimits { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<string, DayLimit>>();

    /// <summary>Minutes left of the device-wide limit on this window's date for
    /// a group, or null when no device limit covers it.</summary>
    public int? DeviceMinutesLeft(ScheduleWindow? window, string group,
        IReadOnlyDictionary<string, int>? usedToday)
    {
        if (DeviceLimitPlatform != "windows"
            || AppGroups.IsAlwaysOpen(group) // there's nothing to run down
            || group == "tempo"
            || window is { GrantKind: GrantKind.ExtendCoveringWindow, GrantPhase: GrantPhase.Effect })
            return null;
        var limit = DeviceDayLimits.GetValueOrDefault(window!.DateKey)?.GetValueOrDefault("windows");
        if (limit == null || limit.NoLimit) return null;
        // Windows has one allowance, shared by every regulated group.
        return Math.Max(0, limit.Total - (usedToday?.GetValueOrDefault(WindowsTotalPool) ?? 0));
    }

    /// <summary>
    /// Budget left of this group's own allowance and the device-wide allowance,
    /// whichever is lower (null when neither applies).
    /// </summary>
    public int? EffectiveMinutesLeft(ScheduleWindow window, string group,
        IReadOnlyDictionary<string, int>? usedToday)
    {
        var own = MinutesLeft(window, group, usedToday);
        var device = DeviceMinutesLeft(window, group, usedToday);
        return own.HasValue && device.HasValue
            ? Math.Min(own.Value, device.Value)
            : own ?? device;
    }

    /// <summary>Per-day limits for countable groups: dateKey -> pool ->
    /// allowance. Days past the planning horizon may be absent, or carry
    /// NoLimit — don't assume a limit.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, DayLimit>> DayLimits { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<string, DayLimit>>();

    /// <summary>The group variant the sender picked, sent unchanged.</summary>
    public string? GroupVariant { get; init; }

    /// <summary>Limit pool per group, sent unchanged.</summary>
    public IReadOnlyDictionary<string, string> LimitPools { get; init; } =
        new Dictionary<string, string>();

    /// <summary>The sent pool for a group, or — when none was sent — the
    /// one derived from the group.</summary>
    public string Pool(string group) =>
        LimitPools.GetValueOrDefault(group) ?? Groups.LimitPool(group);

    /// <summary>
    /// Minutes still spendable today for this group's pool: the day limit
    /// minus what the pool used today. Null when the group isn't counted in
    /// this window or the day has no limit.
    /// </summary>
    public int? MinutesLeft(ScheduleWindow window, string group,
        IReadOnlyDictionary<string, int>? usedToday)
    {
        if (window.Postures.GetValueOrDefault(group) is not { IsCounted: true })
            return null;
        var pool = Pool(group);
        var limit = DayLimits.GetValueOrDefault(window.DateKey)?.GetValueOrDefault(pool);
        if (limit is null) return null;
        return limit.NoLimit
            ? null // cadence held past the planning horizon
            : Math.Max(0, limit.Total - (usedToday?.GetValueOrDefault(pool) ?? 0));
    }

    /// <summary>The DayLimit for a group on a date, if countable then.</summary>
    public DayLimit? Limit(string dateKey, string group)
        => DayLimits.GetValueOrDefault(dateKey)?.GetValueOrDefault(Pool(group));

    /// <summary>
    /// The friendly text for a gate reason, exactly as the parent app wrote
    /// it — same key, same wording, every device.
    /// </summary>
    public string LockScreenMessage(GateReason reason)
    {
        var key = reason switch
        {
            GateReason.OutsidePolicy => "outsidePolicy",
            GateReason.DeviceLocked => "deviceLocked",
            GateReason.GroupSchedule => "groupSchedule",
            GateReason.GroupBudget => "groupBudget",
            GateReason.Chores => "chores",
            GateReason.Website => "website",
            _ => ""
        };
        return LockScreenMessages.GetValueOrDefault(key) ?? "";
    }

    /// <summary>
    /// When the child is set to Don't Block and a reminders timeline exists,
    /// returns a copy that runs on that timeline (<c>ReminderWindows</c>) as its
    /// <c>Windows</c>; otherwise returns this policy unchanged.
    /// </summary>
    public CompiledPolicy ForReminders()
    {
        if (!DontBlock || ReminderWindows == null) return this;
        return this with { Windows = ReminderWindows, DontBlock = false, ReminderWindows = null };
    }

    public ScheduleWindow? ActiveWindow(DateTimeOffset now) =>
        Windows.FirstOrDefault(window => window.Start <= now && now < window.End);

    public IReadOnlyList<ScheduleWindow> FutureWindows(DateTimeOffset now) =>
        Windows.Where(window => window.Start > now)
            .OrderBy(window => window.Start)
            .ToArray();

    public ScheduleWindow? CurrentDisplayWindow(DateTimeOffset now)
        => ExtendDisplayWindow(ActiveWindow(now));

    public ScheduleWindow? NextDisplayWindow(DateTimeOffset now)
    {
        var current = CurrentDisplayWindow(now);
        return current is null
            ? FutureWindows(now).FirstOrDefault()
            : Windows.Where(window => window.Start >= current.End)
                .OrderBy(window => window.Start)
                .FirstOrDefault();
    }

    public IReadOnlyList<ScheduleWindow> DailyWindows(string dateKey)
    {
        var windows = new List<ScheduleWindow>();
        foreach (var window in Windows.Where(window =>
            window.DateKey == dateKey && window.GrantId is null)
            .OrderBy(window => window.Start))
        {
            var last = windows.LastOrDefault();
            if (last is not null && last.End == window.Start && SameDisplayPeriod(last, window))
                windows[^1] = last with { End = window.End };
            else
                windows.Add(window);
        }
        if (windows.Count > 1 && windows[0].Zone == "sleep" && windows[^1].Zone == "sleep")
        {
            var evening = windows[^1];
            var morning = Windows.FirstOrDefault(window =>
                window.GrantId is null &&
                window.Zone == "sleep" &&
                window.Start == evening.End &&
                window.DateKey != dateKey &&
                SameDisplayPeriod(evening, window));
            if (morning is not null)
            {
                windows[^1] = evening with { End = morning.End };
                windows.RemoveAt(0);
            }
        }
        return windows;
    }

    public DateTimeOffset? NextOpening(
        string cluster,
        DateTimeOffset now,
        IReadOnlyDictionary<string, int>? usedToday = null)
    {
        var unlock = UnlockTime.Next(this, cluster, now, usedToday);
        return unlock?.State == UnlockState.OpensAt ? unlock.At : null;
    }

    private ScheduleWindow? ExtendDisplayWindow(ScheduleWindow? current)
    {
        if (current is null) return null;
        foreach (var next in Windows.Where(window => window.Start >= current.End)
            .OrderBy(window => window.Start))
        {
            if (next.Start != current.End || !SameDisplayPeriod(current, next)) break;
            current = current with { End = next.End };
        }
        return current;
    }

    private static bool SameDisplayPeriod(ScheduleWindow first, ScheduleWindow second) =>
        string.Equals(first.Zone, second.Zone, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(first.ZoneName, second.ZoneName, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(first.TemplateId, second.TemplateId, StringComparison.OrdinalIgnoreCase) &&
        first.DeviceLocked == second.DeviceLocked &&
        first.SnoozeAllowed == second.SnoozeAllowed &&
        first.PolicyGateReason == second.PolicyGateReason &&
        first.SimpleAccessClosed == second.SimpleAccessClosed &&
        first.GateMode == second.GateMode &&
        SameValues(first.Postures, second.Postures);

    private static bool SameValues<T>(
        IReadOnlyDictionary<string, T> first,
        IReadOnlyDictionary<string, T> second) =>
        first.Count == second.Count &&
        first.All(item => second.TryGetValue(item.Key, out var value) &&
            EqualityComparer<T>.Default.Equals(item.Value, value));

}
