using System.Globalization;

namespace Gates.Core;

/// <summary>Where the running desktop build stands against the server's update placement.</summary>
public enum ClientUpdateState
{
    Ok,
    Behind,
    BelowMinimum,
}

/// <summary>
/// Decides, from this login's `ClientVersions` and this build's own revision, whether to nudge
/// the player toward an update, block on one, or say nothing.
/// </summary>
public sealed record ClientUpdate(
    ClientUpdateState State,
    string Build,
    ulong Minimum,
    ulong Recommended
)
{
    /// <summary>
    /// Places <paramref name="build"/> against a full <see cref="ClientVersions"/> record. A build
    /// that is not a positive number (such as a local test build, `0`) is always `Ok`.
    /// </summary>
    public static ClientUpdate Decide(string build, ClientVersions versions)
    {
        // A null `versions` is the fail-open case (`ClientVersions.None`), not a caller error
        // to leave to a `NullReferenceException`.
        versions ??= ClientVersions.None;
        // NumberStyles.None admits digits only, so a sign, spaces, separators or a value past
        // ulong's range all fail to parse and land in the Ok branch below.
        if (
            !ulong.TryParse(
                build,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var build64
            ) || build64 == 0
        )
        {
            // The thresholds are still carried through here, even though the state ignores them.
            return new(ClientUpdateState.Ok, build, versions.Minimum, versions.Recommended);
        }

        // Minimum is tested first, so a build under both thresholds reports BelowMinimum. With
        // Minimum 100 and Recommended 120: 90 is BelowMinimum, 110 is Behind, 120 is Ok.
        return new(
            build64 < versions.Minimum ? ClientUpdateState.BelowMinimum
            : build64 < versions.Recommended ? ClientUpdateState.Behind
            : ClientUpdateState.Ok,
            build,
            versions.Minimum,
            versions.Recommended
        );
    }

    /// <summary>True when this build fell below the hard minimum — never true for a local test build (`0`), per `Decide`.</summary>
    public bool IsBelowMinimum => State == ClientUpdateState.BelowMinimum;

    /// <summary>
    /// The server's newest released build when `build` is behind it, or `null` when this build
    /// is current, the server reported none (`0`), or `build` is not a positive number. Kept
    /// apart from <see cref="Decide"/>'s placement on purpose: a newer build is an optional
    /// upgrade, never a gate.
    /// </summary>
    public static ulong? NewerBuild(string build, ClientVersions versions)
    {
        // Available equal to the build also yields null, so only a strictly newer build is
        // offered.
        if (
            versions is null
            || versions.Available == 0
            || !ulong.TryParse(
                build,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var build64
            )
            || build64 == 0
            || versions.Available <= build64
        )
        {
            return null;
        }

        return versions.Available;
    }
}
