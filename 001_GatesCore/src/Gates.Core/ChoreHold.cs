using System;
using System.Collections.Generic;
using System.Linq;

namespace Gates.Core;

/// <summary>
/// Whether a chore task holds the gate. A chore is administrative noise — the nag explains
/// exactly that and the clear reply names the way in — so by default a chore task moves on
/// after one acknowledge and carries on living where it is. The per-task <c>+hold</c> in the
/// title is the direction, in either direction: it holds a task outside the schoolwork
/// folder, and it releases one inside it so the rule that folder implies is not all-or-nothing.
/// </summary>
public static class ChoreHold
{
    /// <summary>
    /// Reads Groups.HeldByTasks on every access, so no copy is kept here.
    /// </summary>
    public static IReadOnlyList<string> HeldGroups => Groups.HeldByTasks;

    public static bool Holds(string cluster)
    {
        return HeldGroups.Contains(cluster, StringComparer.OrdinalIgnoreCase);
    }

    public static bool MayHold(string cluster)
    {
        // Schoolwork may hold even when absent from the held list; both matches ignore case.
        return Holds(cluster) || string.Equals(cluster, Groups.Schoolwork, StringComparison.OrdinalIgnoreCase);
    }
}
