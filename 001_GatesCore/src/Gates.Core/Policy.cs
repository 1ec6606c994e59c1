namespace Gates.Core;

/// <summary>Today's allowance usage for one device.</summary>
/// <param name="Window">The kid's current schedule window, or null when there is none.</param>
/// <param name="MinutesUsedToday">Real minutes run today, keyed by group.</param>
/// <param name="SnoozesPerDay">How many "5 more" grants the kid has each day.</param>
/// <param name="SnoozesUsed">How many of today's grants have been used.</param>
/// <param name="SnoozeAllowances">Extra snooze credits granted today.</param>
public sealed record DeviceStatus(
    ScheduleWindow? Window,
    IReadOnlyDictionary<string, int> MinutesUsedToday,
    int SnoozesPerDay,
    int SnoozesUsed,
    int SnoozeAllowances)
{
    /// <summary>The weekly snooze budget, when one applies; it takes precedence over the daily count.</summary>
    public SnoozeWeek? SnoozeWeek { get; init; }

    public IReadOnlyList<SnoozeUse> ActiveSnoozes { get; init; } = [];

    /// <summary>Groups held by chores at this instant.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string>? ActualTaskHolds { get; init; }

    public IReadOnlyList<string> ParentClosedZones { get; init; } = [];

    /// <summary>This device's own granted snoozes.</summary>
    public IReadOnlyList<SnoozeUse> LocalSnoozeHistory { get; init; } = [];

    /// <summary>The grant the kid has switched on, if any.</summary>
    public ActiveSnooze? ActiveSnooze { get; init; }

    /// <summary>
    /// The weekly budget replaces the daily count entirely when present. Otherwise the result is
    /// the daily grants plus extra credits minus those used, floored at zero: 2 per day + 1 credit
    /// − 4 used gives 0, not −1.
    /// </summary>
    public int SnoozesRemaining
        => SnoozeWeek?.Remaining ?? Math.Max(0, SnoozesPerDay + SnoozeAllowances - SnoozesUsed);

    /// <summary>Minutes left today for a group; null when there is no schedule window.</summary>
    public int? MinutesLeft(CompiledPolicy policy, string group)
    {
        return Window is null ? null : policy.MinutesLeft(Window, group, MinutesUsedToday);
    }
}

/// <summary>
/// The verdict for one group at one instant.
/// </summary>
/// <param name="Reason">Which gate displays; <see cref="GateReason.None"/> when nothing is held.</param>
/// <param name="Scope">Group id, or <c>device</c>.</param>
/// <param name="CanSnooze">Whether the in-app "5 more" control is offered.</param>
/// <param name="OpensAt">When the held group opens; null when no opening is known.</param>
public sealed record GateDecision(
    GateReason Reason,
    string Scope,
    bool CanSnooze,
    DateTimeOffset? OpensAt)
{
    /// <summary>The computed next opening, if any.</summary>
    public Unlock? Opening { get; init; }

    public static GateDecision Open { get; } = new(GateReason.None, "none", false, null);
}

/// <summary>
/// Pure policy evaluation. No clock, no Windows calls.
/// </summary>
public static class PolicyEvaluator
{
    public const string WindowsTotalScope = "windows";

    /// <summary>
    /// Whether more time may be requested for a group: never under <c>DontBlock</c>, for always-shut groups,
    /// or while the kid still has snoozes of their own; otherwise only when a snooze opportunity exists.
    /// </summary>
    public static bool CanRequestSnooze(DeviceStatus status, string cluster, DateTimeOffset now, CompiledPolicy policy)
    {
        // Requesting is the opposite of snoozing: Evaluate offers CanSnooze only while snoozes
        // remain, so a request is offered only once they are all spent.
        if (policy.DontBlock || AppGroups.IsAlwaysShut(cluster) || status.SnoozesRemaining > 0)
        {
            return false;
        }

        return SnoozeRules.Opportunity(status, cluster, now, policy) is not null;
    }

    public static GateDecision Evaluate(
        DashboardSnapshot snapshot,
        string cluster,
        ProtectionMode protectionMode,
        DateTimeOffset? safetyReleaseUntil = null)
    {
        var checklist = cluster == "tempo"
            ? null
            : ChecklistGate(snapshot, protectionMode, safetyReleaseUntil);
        // Chore holds are resolved at server time and put on a copy of Current, so the per-group
        // evaluation sees the same instant as the checklist gate.
        return checklist ?? Evaluate(
            snapshot.Current with { ActualTaskHolds = snapshot.TaskHeldGroups(snapshot.ServerTime) },
            cluster,
            snapshot.ServerTime,
            protectionMode,
            snapshot.Policy,
            safetyReleaseUntil);
    }

    public static GateDecision? ChecklistGate(
        DashboardSnapshot snapshot,
        ProtectionMode protectionMode,
        DateTimeOffset? safetyReleaseUntil = null)
    {
        var now = snapshot.ServerTime;
        // Any of these skips the device-wide chore gate, and null lets the caller fall through to
        // the per-group verdict. An active safety release, DontBlock, a protection mode other than
        // Active, or a window not in Checklist mode all skip it.
        if (safetyReleaseUntil is { } released && released > now
            || snapshot.Policy.DontBlock
            || protectionMode != ProtectionMode.Active
            || snapshot.Current.Window?.GateMode != GateMode.Checklist)
        {
            return null;
        }

        // Only overdue chores that hold at least one group close the whole device.
        return snapshot.OverdueChores(now).Any(static chore => chore.Holds.Count > 0)
            ? new(GateReason.Chores, "device", false, null)
            : null;
    }

    /// <param name="cluster">Cluster id (<c>tempo</c>, <c>tab</c>, <c>code</c>) or <c>device</c>.</param>
    /// <param name="policy">
    /// When provided, enables the budget checks, <c>DontBlock</c>, snooze continuation and the
    /// next opening time of a closed group.
    /// </param>
    public static GateDecision Evaluate(
        DeviceStatus status,
        string cluster,
        DateTimeOffset now,
        ProtectionMode protectionMode,
        CompiledPolicy? policy = null,
        DateTimeOffset? safetyReleaseUntil = null)
    {
        GateDecision Closed(GateReason reason, string scope, bool canSnooze)
        {
            var opening = policy is null ? null : UnlockTime.Next(policy, cluster, now, status.MinutesUsedToday);
            // OpensAt is set only for an OpensAt unlock state, while Opening keeps the full
            // result, including other states.
            return new(reason, scope, canSnooze, opening is { State: UnlockState.OpensAt } ? opening.At : null) { Opening = opening };
        }

        // The release lapses exactly at its instant: when it equals now, gating resumes.
        if (safetyReleaseUntil is { } released && released > now)
        {
            return GateDecision.Open;
        }

        if (protectionMode != ProtectionMode.Active || cluster == "tempo")
        {
            return GateDecision.Open;
        }

        // A pause-all lock in effect outranks the always-shut check and every exemption below.
        if (status.Window is { DeviceLocked: true, GrantKind: GrantKind.PauseAll, GrantPhase: GrantPhase.Effect })
        {
            return Closed(GateReason.DeviceLocked, "device", false);
        }

        // Ahead of every exemption: these groups stay shut.
        if (AppGroups.IsAlwaysShut(cluster))
        {
            return new GateDecision(GateReason.Banned, "banned", false, null);
        }

        // This check comes before DontBlock, so DontBlock never lifts a spent device-wide
        // allowance. It needs both a window and a policy.
        if (status.Window is { } leftover && policy?.DeviceMinutesLeft(leftover, cluster, status.MinutesUsedToday) == 0)
        {
            // The device-wide allowance is spent.
            return Closed(GateReason.GroupBudget, WindowsTotalScope, false);
        }

        // DontBlock's guardrail: budget-counted groups stay blank once their
        // earned minutes run out.
        if (policy?.DontBlock == true)
        {
            var guarded = status.Window?.Postures.GetValueOrDefault(cluster);
            if (guarded is { IsCounted: true } && status.MinutesLeft(policy, cluster) == 0)
            {
                return Closed(GateReason.GroupBudget, cluster, false);
            }

            return GateDecision.Open;
        }

        // A running snooze continuation stands in for the schedule window from here on.
        var continuation = policy is null ? null : SnoozeRules.Continuation(status, now, policy);
        var window = continuation ?? status.Window;
        if (AppGroups.IsAlwaysOpen(cluster))
        {
            // An always-open group closes only when simple access is closed and its posture is
            // explicitly closed. A missing posture keeps it open.
            return window is { SimpleAccessClosed: true } && window.Postures.GetValueOrDefault(cluster)?.IsOpen == false
                ? Closed(GateReason.GroupSchedule, cluster, false)
                : GateDecision.Open;
        }

        // Chore holds go first and outrank the open branches below.
        if (continuation is not null)
        {
            // During a continuation, a chore hold wins unless a grant is present and that grant
            // leaves this group open.
            if (status.ActualTaskHolds?.Contains(cluster, StringComparer.OrdinalIgnoreCase) == true
                && (status.Window?.GrantId is null
                    || status.Window.Postures.GetValueOrDefault(cluster)?.IsOpen != true))
            {
                return new(GateReason.Chores, "chores", false, null);
            }
        }
        if (status.Window?.PolicyGateReason is GateReason.Chores && ChoreHold.MayHold(cluster)
            && (ChoreHold.Holds(cluster)
                || (status.Window.Postures.GetValueOrDefault(cluster)?.IsOpen == false
                    && status.Window.UnderlyingPostures?.GetValueOrDefault(cluster)?.IsOpen == true)))
        {
            if (status.Window.DeviceLocked
                || status.Window.Postures.GetValueOrDefault(cluster)?.IsOpen != true)
            {
                // With underlying postures known, the chore gate shows only if the group would
                // otherwise be open. A schedule closure then reports GroupSchedule instead.
                if (status.Window.UnderlyingPostures is null
                    || status.Window.UnderlyingPostures.GetValueOrDefault(cluster)?.IsOpen == true)
                {
                    return new(GateReason.Chores, "chores", false, null);
                }
            }
        }

        var effective = window;
        if (effective is null)
        {
            return Closed(GateReason.OutsidePolicy, "device", false);
        }

        // This is only used for lock and schedule closures. Budget closures always pass false.
        var canSnooze = policy is not null && status.SnoozesRemaining > 0
            && SnoozeRules.Opportunity(status, cluster, now, policy) is not null;

        GateReason reason;
        string scope;
        if (effective.DeviceLocked)
        {
            reason = GateReason.DeviceLocked;
            scope = "device";
        }
        else if (!effective.Postures.TryGetValue(cluster, out var posture) || !posture.IsOpen)
        {
            reason = GateReason.GroupSchedule;
            scope = cluster;
        }
        else if (posture.IsCounted
            && (policy is null || policy.MinutesLeft(effective, cluster, status.MinutesUsedToday) == 0))
        {
            // If the real window has this group closed, the continuation is what keeps it shut, so
            // this is reported as a schedule closure rather than a budget one.
            var heldByContinuation = continuation is not null
                && !(status.Window?.Postures.GetValueOrDefault(cluster)?.IsOpen ?? false);
            return Closed(heldByContinuation ? GateReason.GroupSchedule : GateReason.GroupBudget, cluster, false);
        }
        else
        {
            return GateDecision.Open;
        }

        return Closed(reason, scope, canSnooze);
    }
}

/// <summary>
/// Observed state about the app under consideration.
/// </summary>
public sealed class ProcessFacts
{
    public required string ProcessName { get; init; }
    public string? ImagePath { get; init; }
    public string? FileDescription { get; init; }
    public string? ProductName { get; init; }
    public string? PackageFamily { get; init; }
    public string? CommandLine { get; init; }
}
