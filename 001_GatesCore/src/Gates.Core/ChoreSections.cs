namespace Gates.Core;

/// <summary>The holding screen's chore block.</summary>
public sealed record ChoreSections(
    IReadOnlyList<ChoreOccurrence> FromLastNight,
    IReadOnlyList<ChoreOccurrence> DueNow,
    IReadOnlyList<ChoreOccurrence> Later,
    int MoreLater,
    IReadOnlyList<ChoreOccurrence> ExcusedFromLastNight)
{
    /// <summary>
    /// Later and excused chores don't count, but photo-proof ones do, so this can be false while
    /// Primary is null.
    /// </summary>
    public bool NothingDue => FromLastNight.Count == 0 && DueNow.Count == 0;

    /// <summary>The chore that leads: carried from last night, then due now. A photo-proof chore never leads;
    /// when only photo-proof chores are due, there is no lead chore.</summary>
    public ChoreOccurrence? Primary => FromLastNight.Concat(DueNow).FirstOrDefault(chore => !chore.NeedsPhoto);
}
