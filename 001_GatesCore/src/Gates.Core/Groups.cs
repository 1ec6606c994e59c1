using System.Collections.Generic;

namespace Gates.Core;

/// <summary>
/// The list of groups, and the roles each group plays in limits, schedule, classification
/// and the grid, all read from the current vocabulary.
/// </summary>
public static class Groups
{
    /// <summary>
    /// Vocabulary.Current is read again on every access, so each member below reflects whichever
    /// vocabulary is current at call time rather than a copy taken once.
    /// </summary>
    private static Vocabulary Words => Vocabulary.Current;

    /// <summary>
    /// Retired groups are not filtered out here; callers that must skip them check IsRetired for
    /// each group.
    /// </summary>
    public static IReadOnlyList<string> All => Words.Ids("groups");

    /// <summary>Whether the vocabulary marks the group as retired.</summary>
    public static bool IsRetired(string group) => Words.Flag($"groups.{group}.retired");

    // ---- group ROLES, as data --------------------------------------------------------
    public static IReadOnlyList<string> Grid => Words.List("groupRoles.grid");
    public static IReadOnlyList<string> HeldByTasks => Words.List("groupRoles.heldByTasks");
    public static IReadOnlyList<string> Classifiable => Words.List("groupRoles.classifiable");
    public static string DefaultGrantGroup => Words.Text("groupRoles.defaultGrantGroup");

    /// <summary>The limit-POOL NAME for a group's time; a group without one is its own pool.</summary>
    public static string LimitPool(string group) =>
        Words.TextOrNull($"groupRoles.limitPools.{group}") ?? group;

    /// <summary>The first of the groups that SCHEDULE Open alone applies to.</summary>
    public static string Schoolwork => Words.List("groupRoles.scheduleOpenOnly")[0];
    /// <summary>The group that opens everything when SCHEDULE is Open.</summary>
    public static string OpensAllWhenOpen => Words.Text("groupRoles.opensAllWhenOpen");
}
