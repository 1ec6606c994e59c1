/*
 * Builds the dashboard's status band and budget rows from a DashboardSnapshot and a
 * ProtectionMode. For tests cases in a fixed priority order, and the first match wins: failed
 * open, screen time off, testing disabled, reminders-only, no current window, an upcoming chore
 * countdown, a chore hold, and finally the regular open, counting or held band. Budgets turns the
 * window's groups into per-pool minute rows, and OpenForUse lists groups the evaluator leaves
 * ungated. Order gives every list here one shared sort rank, and Count formats each countdown.
 */
using System.Globalization;

namespace Gates.Core;

public static class StatusBands
{
    /// <summary>
    /// Rebuilt from Groups.All on every read, so Order always ranks against the current list.
    /// </summary>
    private static string[] GroupOrder => Groups.All.ToArray();

    /// <summary>
    /// failedOpenReason matters only in FailedOpen mode, and passwordOff only in TestingDisabled
    /// mode.
    /// </summary>
    public static StatusBand For(DashboardSnapshot snapshot, ProtectionMode mode, string? failedOpenReason = null, PasswordScreenTimeOff? passwordOff = null)
    {
        var at = snapshot.ServerTime;
        if (mode == ProtectionMode.FailedOpen)
        {
            var (title, body) = FirstSentence(GatesCopy.FailedOpenBecause(failedOpenReason));
            // A crash loop is detected by comparing the produced copy string with the crash-loop
            // copy. Only that case appends ParentTold and offers a restart.
            var crash = GatesCopy.FailedOpenBecause(failedOpenReason) == GatesCopy.FailedOpenCrashLoop;
            // Trim covers a null body, where the interpolation would otherwise start with a space.
            return new StatusBand(BandTone.Held, GatesCopy.ProtectionOff, title) { Detail = crash ? $"{body} {GatesCopy.ParentTold}".Trim() : body, OffersRestart = crash, SaysProtectionOff = true };
        }
        // Either the mode or the snapshot flag alone is enough to show protection as off.
        if (mode == ProtectionMode.ScreenTimeOff || snapshot.ScreenTimeOff)
        {
            var (title, body) = FirstSentence(GatesCopy.ScreenTimeOff);
            return new StatusBand(BandTone.Held, GatesCopy.ProtectionOff, title) { Detail = body, SaysProtectionOff = true };
        }
        if (mode == ProtectionMode.TestingDisabled)
        {
            // Without a return time there is no countdown, only the turn-on offer.
            if (passwordOff?.ReturnAt is not { } returnAt)
            {
                return new StatusBand(BandTone.Counting, GatesCopy.PasswordOffEyebrow, GatesCopy.PasswordOffNoTime) { OffersTurnOn = true };
            }
            var zone = snapshot.Policy.TimeZoneIdentifier;
            // An elapsed return time yields a negative span, which is clamped to zero below so
            // Count never formats a negative value.
            var left = returnAt - at;
            return new StatusBand(BandTone.Counting, GatesCopy.PasswordOffEyebrow, GatesCopy.PcBandTitle(passwordOff, zone))
            {
                Detail = GatesCopy.PcBandBody(passwordOff, zone),
                Count = Count(left < TimeSpan.Zero ? TimeSpan.Zero : left),
                CountCaption = GatesCopy.PcUntil(passwordOff, zone),
                OffersTurnOn = true,
            };
        }

        var reminders = snapshot.ForReminders();
        var timeZone = reminders.Policy.TimeZoneIdentifier;
        var display = reminders.Policy.CurrentDisplayWindow(at);
        var displayZone = display is null ? null : GatesCopy.ZoneName(display);
        // A display window that has already ended counts as zero time left.
        var displayLeft = display is null || display.End <= at ? TimeSpan.Zero : display.End - at;
        // DontBlock normally shows reminders only. A device-locked PauseAll grant in its effect
        // phase still falls through to the blocking bands below.
        if (snapshot.Policy.DontBlock && !(snapshot.Current.Window is { DeviceLocked: true, GrantKind: GrantKind.PauseAll, GrantPhase: GrantPhase.Effect }))
        {
            var next = WarningLadder.ScheduledNoticeAt(reminders.Policy, reminders.Current, ProtectionMode.Active);
            return new StatusBand(BandTone.Open, GatesCopy.RemindersOnlyMode, GatesCopy.NothingCloses)
            {
                Count = display is null ? null : Count(displayLeft),
                CountCaption = displayZone is null ? null : GatesCopy.LeftInZone(displayZone, next is { } nextAt ? PolicyTime.Clock(nextAt, timeZone) : null),
            };
        }
        if (snapshot.Current.Window is not { } window)
        {
            // The eyebrow is empty because no window means no zone to name.
            return new StatusBand(BandTone.Held, "", Words("copy.waitingForRules"));
        }
        // Without a display window, the zone name comes from the current window.
        displayZone ??= GatesCopy.ZoneName(window);

        // A pending chore countdown outranks an active hold. The note reports the first listed
        // chore that carries a non-blank reopen note.
        var upcomingWarning = WarningLadder.ChoreCountdown(snapshot.Policy, snapshot.Current, snapshot.Chores, at);
        if (upcomingWarning is not null)
        {
            var reopened = upcomingWarning.Chores.FirstOrDefault(chore => !string.IsNullOrWhiteSpace(chore.ReopenNote));
            var left = upcomingWarning.Countdown.ClosesAt - at;
            return new StatusBand(BandTone.Counting, GatesCopy.WarningEyebrow(displayZone), GatesCopy.HoldsAt([.. upcomingWarning.Chores.Select(chore => chore.Title)], PolicyTime.Clock(upcomingWarning.Countdown.ClosesAt, timeZone)))
            {
                Count = Count(left < TimeSpan.Zero ? TimeSpan.Zero : left),
                CountCaption = GatesCopy.CountingWord,
                Note = reopened is null ? null : GatesCopy.ChoreReopened(reopened.Title, reopened.ReopenNote),
            };
        }

        // What is closed now, by the same decision that closes it.
        var decision = PolicyEvaluator.Evaluate(snapshot, Groups.OpensAllWhenOpen, mode);
        if (decision.Reason == GateReason.Chores)
        {
            // Device scope keeps overdue chores that hold any group. Otherwise it keeps only
            // chores holding the OpensAllWhenOpen group, compared case-insensitively.
            var holds = decision.Scope == "device"
                ? [.. snapshot.OverdueChores(at).Where(chore => chore.Holds.Count > 0)]
                : snapshot.OverdueChores(at).Where(chore => chore.Holds.Contains(Groups.OpensAllWhenOpen, StringComparer.OrdinalIgnoreCase)).ToArray();
            var titles = holds.Select(chore => chore.Title).ToArray();
            // Device scope with three holding chores gives the first title plus a count of 2, with
            // the trailing period trimmed. With no titles, or in other scopes, every title goes to
            // HeldUntil.
            return new StatusBand(BandTone.Held, GatesCopy.HeldEyebrow(displayZone), decision.Scope == "device" && titles.Length > 0 ? GatesCopy.ChecklistHoldBody(titles[0], titles.Length - 1).TrimEnd('.') : GatesCopy.HeldUntil(titles))
            {
                Detail = GatesCopy.OpenGroups(OpenForUse(snapshot)),
                HoldingChoreIds = [.. holds.Select(chore => chore.Id)],
            };
        }
        // Only groups open now and not always open, always shut or retired appear, sorted by
        // Order.
        var open = window.Postures
            .Where(item => item.Value.IsOpen && !AppGroups.IsAlwaysOpen(item.Key) && !AppGroups.IsAlwaysShut(item.Key) && !Groups.IsRetired(item.Key))
            .OrderBy(item => Order(item.Key)).ToArray();
        var counted = open.Where(item => item.Value.IsCounted).Select(item => item.Key).ToArray();
        // Uncounted groups are the open ones that are not time-counted.
        var uncounted = open.Select(item => item.Key).Except(counted).ToArray();

        var notice = WarningLadder.ScheduledNoticeAt(snapshot.Policy, snapshot.Current, mode);
        // Counting starts once the scheduled notice time is reached.
        var counting = notice is { } noticeAt && at >= noticeAt;
        var nextDisplay = snapshot.Policy.NextDisplayWindow(at);
        // A locked device or nothing open means Held. Otherwise a reached notice means Counting,
        // and anything else is Open.
        var tone = window.DeviceLocked || open.Length == 0 ? BandTone.Held : counting ? BandTone.Counting : BandTone.Open;
        var eyebrow = tone == BandTone.Counting ? GatesCopy.ZoneCountingEyebrow(displayZone) : tone == BandTone.Held ? GatesCopy.ClosedEyebrow(displayZone) : GatesCopy.ZoneOpenEyebrow(displayZone);
        var bandBody = window.DeviceLocked ? Words("copy.whatIsOpenLocked") : GatesCopy.OpenAndBudget(uncounted, counted);

        // While counting, when another display window is scheduled, the caption names that window
        // and its start time; otherwise it names the notice clock if there is one.
        return new StatusBand(tone, eyebrow, bandBody)
        {
            Count = display is null ? null : Count(displayLeft),
            CountCaption = counting && nextDisplay is { } nextWindow
                ? GatesCopy.LeftInZoneBefore(displayZone, GatesCopy.ZoneName(nextWindow), PolicyTime.Clock(nextWindow.Start, timeZone))
                : GatesCopy.LeftInZone(displayZone, notice is { } at2 ? PolicyTime.Clock(at2, timeZone) : null),
        };
    }

    public static IReadOnlyList<BudgetLine> Budgets(DashboardSnapshot snapshot, ProtectionMode mode)
    {
        if (snapshot.Current.Window is not { } window)
        {
            return [];
        }
        var policy = snapshot.Policy;
        // Pools come from the underlying postures when set, so groups hidden by a temporary
        // posture still show their budgets.
        var counted = window with { Postures = window.UnderlyingPostures ?? window.Postures };
        // Groups map to pools, and duplicates fold case-insensitively. Only pools with a real
        // limit for the window's date become rows.
        var lines = counted.Postures.Keys
            .Where(group => !Groups.IsRetired(group))
            .Select(policy.Pool)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(pool => policy.Limit(window.DateKey, pool) is { NoLimit: false })
            .OrderBy(Order)
            .Select(pool =>
            {
                var total = policy.Limit(window.DateKey, pool)?.Total ?? 0;
                // Left is floored at zero. For example, a total of 60 with 75 used gives 0.
                var left = Math.Max(0, total - (snapshot.Current.MinutesUsedToday.GetValueOrDefault(pool)));
                // A row shows as held only when blocking is on and the evaluator gates that pool
                // for chores.
                var held = !policy.DontBlock && PolicyEvaluator.Evaluate(snapshot, pool, mode).Reason == GateReason.Chores;
                return new BudgetLine(pool, left, total, held) { NotCounting = mode == ProtectionMode.TestingDisabled };
            })
            .ToList();
        // The whole-device Windows row goes first. It reads usage from the "__windowsTotal" entry
        // and is never held.
        if (policy.DeviceLimitPlatform == "windows" && policy.DeviceDayLimits.GetValueOrDefault(window.DateKey) is { } limits
            && limits.GetValueOrDefault("windows") is { NoLimit: false } windowsToday)
        {
            lines.Insert(0, new BudgetLine("windows", Math.Max(0, windowsToday.Total - (snapshot.Current.MinutesUsedToday.TryGetValue("__windowsTotal", out var used) ? used : 0)), windowsToday.Total, Held: false));
        }
        return lines;
    }

    public static IReadOnlyList<string> OpenForUse(DashboardSnapshot snapshot)
    {
        // "essentials" is always considered. Groups are evaluated in Active mode whatever the
        // caller's mode is.
        return (snapshot.Current.Window?.Postures.Keys ?? Enumerable.Empty<string>()).Append("essentials").Where(group => !Groups.IsRetired(group))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(group => PolicyEvaluator.Evaluate(snapshot, group, ProtectionMode.Active).Reason == GateReason.None)
            .OrderBy(Order).ToArray();
    }

    public static int Order(string cluster)
    {
        var index = Array.FindIndex(GroupOrder, item => string.Equals(item, cluster, StringComparison.OrdinalIgnoreCase));
        // Unknown groups rank after every listed one.
        return index >= 0 ? index : GroupOrder.Length;
    }

    /// <summary>
    /// One hour or more shows total hours, so 25h 3m 4s gives "25:03:04". Under an hour gives
    /// minutes and seconds, for example "59:59".
    /// </summary>
    public static string Count(TimeSpan left) => left >= TimeSpan.FromHours(1)
        ? (int)left.TotalHours + left.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture)
        : left.ToString(@"mm\:ss", CultureInfo.InvariantCulture);

    private static string Words(string path) => Vocabulary.T(path);

    /// <summary>
    /// "A. B" splits into ("A.", "B"). Text without ". " keeps everything as the title, with a null
    /// body.
    /// </summary>
    private static (string Title, string? Body) FirstSentence(string text)
    {
        var index = text.IndexOf(". ", StringComparison.Ordinal);
        return index < 0 ? (text, null) : (text[..(index + 1)], text[(index + 2)..]);
    }
}

public sealed record BudgetLine(string Cluster, int Left, int Total, bool Held)
{
    /// <summary>
    /// The "windows" row takes its name from vocabulary, and every other row from its group name.
    /// </summary>
    public string Name => Cluster == "windows" ? Vocabulary.T("schedule.deviceLimits.windows") : GatesCopy.GroupName(Cluster);

    /// <summary>The caption beneath the line: a pool that lapsed says so outright.</summary>
    public string Words =>
        Held ? GatesCopy.BudgetHeld(Total) : NotCounting ? $"{GatesCopy.BudgetLine(Left, Total)} · {GatesCopy.NotCounting}" : GatesCopy.DayLeft(Left, Total);

    /// <summary>
    /// Set by Budgets in TestingDisabled mode. The caption then adds a not-counting marker unless
    /// the row is held.
    /// </summary>
    public bool NotCounting { get; init; }
}
