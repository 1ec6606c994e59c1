namespace Gates.Core;

public static class OwnPlanRules
{
    /// <summary>Keep-going steps in minutes (spec window menu).</summary>
    public static readonly IReadOnlyList<int> KeepGoingMinutes = [5, 10, 15, 30];

    /// <summary>Pause switch lasts one hour (spec window menu).</summary>
    public static readonly TimeSpan PauseLasts = TimeSpan.FromHours(1);

    private static bool PausedAt(OwnPlanChoices choices, DateTimeOffset at) =>
        choices.PausedFrom is DateTimeOffset from
        && choices.PausedUntil is DateTimeOffset until
        && from <= at
        && at < until;

    /// <summary>
    /// The next reminder in this window that is due and not yet dealt with (remind again
    /// while nobody chose, spec The choice), or null.
    /// </summary>
    public static OwnZoneWindow? ReminderDue(OwnPlan plan, OwnPlanChoices choices, DateTimeOffset now) =>
        plan.Windows.FirstOrDefault(window =>
            window.ReminderAt is DateTimeOffset time
            && time <= now
            && now < (window.CoverAt ?? window.End)
            && now < window.End
            && !choices.Reminded.Contains(window.Key)
            && !choices.Done.Contains(window.Key)
            && !PausedAt(choices, now));

    /// <summary>
    /// The next cover in this window that is due, on a Cover window, and not kept going or
    /// paused, or null (spec Cover closes the window / Keep going / Pause).
    /// </summary>
    public static OwnZoneWindow? CoverDue(OwnPlan plan, OwnPlanChoices choices, DateTimeOffset now) =>
        plan.Windows.FirstOrDefault(window =>
            window.Choice == OwnChoice.Cover
            && window.CoverAt is DateTimeOffset time
            && time <= now
            && now < window.End
            && CoverAllowed(choices, window)
            && !(choices.KeptGoingUntil.TryGetValue(window.Key, out DateTimeOffset until) && now < until));

    private static bool CoverAllowed(OwnPlanChoices choices, OwnZoneWindow window) =>
        !choices.Done.Contains(window.Key) && !PauseQuiets(choices, window);

    /// <summary>
    /// Keep going keeps the window from turning into a Cover for this long, counted from the
    /// start of the current minute (spec Keep going). Returns the resume time.
    /// </summary>
    public static DateTimeOffset KeepGoing(OwnPlanChoices choices, OwnZoneWindow window, int minutes, DateTimeOffset now)
    {
        if (!KeepGoingMinutes.Contains(minutes))
        {
            throw new ArgumentOutOfRangeException(nameof(minutes));
        }
        DateTimeOffset minuteStart = new(now.Ticks - (now.Ticks % TimeSpan.TicksPerMinute), now.Offset);
        DateTimeOffset until = minuteStart.AddMinutes(minutes);
        choices.KeptGoingUntil[window.Key] = until;
        return until;
    }

    /// <summary>
    /// Done for today: the window's done marker (spec Window persistence).
    /// Only this window's done indicator changes.
    /// </summary>
    public static void DoneForToday(OwnPlanChoices choices, OwnZoneWindow window) =>
        choices.Done.Add(window.Key);

    /// <summary>
    /// Ask again later: marks the window as already reminded.
    /// Only this window's line changes.
    /// </summary>
    public static void MarkReminded(OwnPlanChoices choices, OwnZoneWindow window) =>
        choices.Reminded.Add(window.Key);

    /// <summary>
    /// Pause switch (spec Pause switch): nothing happens for an hour.
    /// </summary>
    public static void Pause(OwnPlanChoices choices, DateTimeOffset now)
    {
        choices.PausedFrom = now;
        choices.PausedUntil = now + PauseLasts;
    }

    public static bool IsPaused(OwnPlanChoices choices, DateTimeOffset now) =>
        PausedAt(choices, now);

    /// <summary>
    /// What a pause would quiet: the cover that begins in the pause and the reminder the
    /// pause keeps it from (spec Pause, "next dialog said while still paused"). When no
    /// cover falls inside, no reminder is given either.
    /// </summary>
    public static OwnPauseOutlook PauseOutlook(OwnPlan plan, DateTimeOffset from, DateTimeOffset until)
    {
        OwnZoneWindow? during = plan.Windows.FirstOrDefault(window =>
            window.Choice == OwnChoice.Cover
            && window.CoverAt is DateTimeOffset time
            && time < until && until < window.End);
        OwnZoneWindow? reminder = during is null ? null : plan.Windows.FirstOrDefault(window =>
            window.ReminderAt is DateTimeOffset time
            && from < time && time < until);
        return new OwnPauseOutlook(until, during, reminder);
    }

    /// <summary>
    /// The next Cover window whose cover starts after now and is still allowed (spec The
    /// switch).
    /// </summary>
    public static OwnZoneWindow? NextCover(OwnPlan plan, OwnPlanChoices choices, DateTimeOffset now) =>
        plan.Windows.FirstOrDefault(window =>
            window.Choice == OwnChoice.Cover
            && window.CoverAt is DateTimeOffset time
            && time > now
            && CoverAllowed(choices, window));

    private static bool PauseQuiets(OwnPlanChoices choices, OwnZoneWindow window)
    {
        if (choices.PausedFrom is DateTimeOffset from && choices.PausedUntil is DateTimeOffset until
            && window.CoverAt is DateTimeOffset coverTime
            && from < window.End
            && until > coverTime)
        {
            return true;
        }
        return false;
    }
}

/// <summary>What a pause would quiet (spec Pause, outlook).</summary>
public sealed record OwnPauseOutlook(
    DateTimeOffset Until,
    OwnZoneWindow? EndsDuring,
    OwnZoneWindow? NextReminder);
