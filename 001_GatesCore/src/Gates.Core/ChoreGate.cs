using System;
using System.Collections.Generic;
using System.Linq;

namespace Gates.Core;

/// <summary>
/// The chore-side seam over <see cref="DashboardSnapshot"/>. The chore
/// detail in <see cref="HoldCommand"/> and the status line in
/// <see cref="DashboardSnapshot.Render"/> both read through this — the
/// perch and the checklist follow <see cref="ChoreHold.Holds"/> and
/// <see cref="DashboardSnapshot.OverdueChores"/>, and a second reading of
/// either is how they would go split again.
/// </summary>
public static class ChoreGate
{
    /// <summary>The "Done today" tail costs four rows before the cap reads
    /// its budget, so a later row is never invited onto the screen.</summary>
    public const int DoneTodayRows = 4;

    /// <summary>
    /// The one chore this cluster can get credit for: the oldest outstanding
    /// <see cref="ChoreOccurrence.Holds"/> under a checklist, and under the
    /// perch the oldest outstanding chore only at <see cref="GateReason.Chores"/>
    /// — gatekeep's forgotten-task relabel of the school perch names no chore,
    /// and credit offered then would be invisible.
    /// </summary>
    public static ChoreOccurrence Nameable(DashboardSnapshot snapshot, string cluster, bool checklist)
    {
        if (checklist)
        {
            return snapshot.OverdueChores(snapshot.ServerTime).FirstOrDefault(chore => chore.Holds.Count > 0);
        }
        if (snapshot.Current.Window is { PolicyGateReason: GateReason.Chores, UnderlyingPostures: null })
        {
            return null;
        }
        return snapshot.ChoreHolding(cluster);
    }

    /// <summary>The chores already done today, most recently done first — the
    /// trail the daily-checklist list keeps beneath what is still to do. A
    /// cleared chore coming back arrives here unasked for: it reopens in
    /// place, so the trail shrinks as well as grows.</summary>
    public static IReadOnlyList<ChoreOccurrence> DoneToday(IEnumerable<ChoreOccurrence> chores)
    {
        return chores.Where(chore => !chore.IsOutstanding)
            .OrderByDescending(chore => chore.DoneAt ?? chore.DueAt).ToArray();
    }

    /// <summary>
    /// How many done-today rows still fit once <paramref name="outstandingRows"/>
    /// rows of chores to do are going to be shown: the four-row tail is meant
    /// for a screen where the whole day fits, and two lines of chores to do
    /// already fill it — a third does not, and at one the trail is a line of
    /// context rather than a list of its own. The most recently done rows are
    /// the budget that survives.
    /// </summary>
    public static int DoneTodayCap(int outstandingRows)
    {
        return Math.Max(1, DoneTodayRows - Math.Max(0, outstandingRows - 2));
    }
}
