namespace Gates.Core;

public static class DashboardChores
{
    /// <summary>Later today: hold two rows when nothing else is pending and the layout is not tight.</summary>
    public const int LaterRoomWhenClear = 2;

    /// <summary>Later today beside a pending section, or when the layout is tight: one row.</summary>
    public const int LaterRoomBesideDue = 1;

    /// <summary>
    /// Splits outstanding chores into three separate sections: last night's, then due now, then
    /// later. A chore from last night never appears in the other two.
    /// </summary>
    public static ChoreSections For(
        IReadOnlyList<ChoreOccurrence> chores,
        DateTimeOffset now,
        bool tight = false)
    {
        ChoreOccurrence[] outstanding = chores.Where(chore => chore.IsOutstanding).ToArray();

        // Sorted by when each chore went overdue, or by its due time when that is unset.
        ChoreOccurrence[] fromLastNight = outstanding
            .Where(chore => chore.FromLastNight)
            .OrderBy(chore => chore.OverdueSince ?? chore.DueAt)
            .ToArray();

        // A reopened chore counts as due now even before its due time.
        ChoreOccurrence[] dueNow = outstanding
            .Where(chore => !chore.FromLastNight &&
                (chore.State == ChoreState.Reopened || chore.IsOverdue(now)))
            .OrderBy(chore => chore.DueAt)
            .ToArray();

        ChoreOccurrence[] later = outstanding
            .Where(chore => !chore.FromLastNight && !dueNow.Contains(chore))
            .OrderBy(chore => chore.DueAt)
            .ToArray();

        // Always keep at least one, and two when nothing else is pending and the layout is not tight.
        int maximum = fromLastNight.Length + dueNow.Length == 0 && !tight
            ? LaterRoomWhenClear
            : LaterRoomBesideDue;

        ChoreOccurrence[] visibleLater = later.Take(maximum).ToArray();

        // Drawn from all chores rather than only outstanding ones, so last night's excused chores
        // are listed whether or not they count as outstanding.
        ChoreOccurrence[] skipped = chores
            .Where(chore => chore is not null && chore.FromLastNight && chore.State == ChoreState.Excused)
            .ToArray();

        // Hidden count example: five later chores with nothing else pending shows two and reports
        // three.
        return new ChoreSections(
            fromLastNight,
            dueNow,
            visibleLater,
            later.Length - visibleLater.Length,
            skipped);
    }
}
