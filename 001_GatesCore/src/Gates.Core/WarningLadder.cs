namespace Gates.Core;

using System.Linq;

/// <summary>The signed countdown the warning surface is entitled to display.</summary>
/// <param name="Identity">Scope that produced the moment and its signed round.</param>
/// <param name="ClosesAt">Computed moment when the exact signed round can complete.</param>
/// <param name="Cluster">Pool spoken and drawn for the countdown.</param>
/// <param name="MinutesRemaining">Whole minutes left for the glyph, clamped at zero.</param>
public sealed record WarningCountdown(string Identity, DateTimeOffset ClosesAt, string Cluster, int MinutesRemaining);

/// <summary>The verified chore behind an ordinary quote-spend hold.</summary>
/// <param name="Countdown">Computed countdown for the exact verified hold current at this moment.</param>
/// <param name="Chores">Every verified chore whose hold can end at that same exact moment.</param>
/// <param name="Groups">Every signed verified group matching the aggregate spend hold, in signed order.</param>
public sealed record ChoreWarning(WarningCountdown Countdown, IReadOnlyList<ChoreOccurrence> Chores, IReadOnlyList<string> Groups)
{
    /// <summary>The signed group wording. Several spend holds add matches, not coordinated closes.</summary>
    public string Voice => GatesCopy.ChoreLadderQuiet(Chores, Groups);

    /// <summary>Mission previews and generic movable chores. Photo work is omitted even when signed.</summary>
    public IReadOnlyList<ChoreOccurrence> CheckableHere =>
        Chores.Where(chore => !chore.NeedsPhoto).DistinctBy(chore => chore.Id, StringComparer.Ordinal).ToArray();

    /// <summary>The checkable chores a tile shows and how many more remain.</summary>
    public (IReadOnlyList<ChoreOccurrence> Shown, int More) TileDones()
    {
        var checkable = CheckableHere;
        return checkable.Count <= ChoreWarning.TileDoneRoom
            ? (checkable, 0)
            : (checkable.Take(ChoreWarning.TileDoneRoom).ToArray(), checkable.Count - ChoreWarning.TileDoneRoom);
    }

    /// <summary>How many checkable chores a tile shows before summarizing the rest.</summary>
    public const int TileDoneRoom = 2;
}

public static class WarningLadder
{
    /// <summary>The six warning steps at 15, 10, 5, 2, 1, and 0 whole minutes left. The chore ladder may shorten its own.</summary>
    public static IReadOnlyList<int> Minutes { get; } = [15, 10, 5, 2, 1, 0];

    /// <summary>Whether a warning step speaks. The quiet profile stays silent at bedtime.</summary>
    public static bool ShouldSpeak(LadderSettings settings, string zone) =>
        settings.Voice && !(settings.QuietVoiceInBedtime && zone == "bedtime");

    /// <summary>Whether the border glow may show for this profile at any lead time.</summary>
    public static bool ShouldShowBorder(LadderSettings settings) => settings.Border;

    /// <summary>Whether the border should pulse, which it does only in the last two minutes.</summary>
    public static bool ShouldPulseBorder(LadderSettings settings, int? secondsRemaining) =>
        ShouldShowBorder(settings) && secondsRemaining is > 0 and <= 120;

    /// <summary>The moment at which <see cref="Step"/>'s wording is computed, or <see langword="null"/> when it is not.</summary>
    /// <remarks>The wording appears only on a timer's last 15 minutes (<see cref="Minutes"/>).</remarks>
    public static DateTimeOffset? ScheduledNoticeAt(
        CompiledPolicy policy, DeviceStatus status, ProtectionMode protectionMode)
    {
        if (protectionMode != ProtectionMode.Active || policy.Ladder.Minutes.Count == 0 || status.Window is not { DeviceLocked: false } window)
        {
            return null;
        }
        if (window.PolicyGateReason is GateReason.Chores)
        {
            return window.ChoreWillHold is [_, ..]
                ? Max(window.Start, window.End.AddMinutes(-Minutes[0]))
                : null;
        }
        if (window.WarningStart < window.Start || window.WarningStart >= window.End)
        {
            return null;
        }
        var next = policy.Windows.FirstOrDefault(candidate => candidate.Start >= window.End);
        return next is not null &&
            window.Postures.Any(item =>
                !AppGroups.IsAlwaysOpen(item.Key) &&
                !AppGroups.IsAlwaysShut(item.Key) &&
                item.Value.IsOpen &&
                (next.DeviceLocked || next.Postures.GetValueOrDefault(item.Key)?.IsOpen != true))
            ? window.WarningStart
            : null;
    }

    /// <summary>The step at this remaining whole-minute count, for the six named minutes; otherwise none.</summary>
    public static WarningStep? Step(int minutes, string cluster) => minutes switch
    {
        15 => new(15, Vocabulary.T("ladder.steps.0.sound"), GatesCopy.WarningVoice(15, cluster)),
        10 => new(10, null, null),
        5 => new(5, Vocabulary.T("ladder.steps.2.sound"), GatesCopy.WarningVoice(5, cluster)),
        2 => new(2, null, GatesCopy.WarningVoice(2, cluster)),
        1 => new(1, Vocabulary.T("ladder.steps.4.sound"), GatesCopy.WarningVoice(1, cluster)),
        0 => new(0, Vocabulary.T("ladder.steps.5.sound"), GatesCopy.WarningVoice(0, cluster)),
        _ => null,
    };

    /// <summary>The ordinary quote-spend countdown for the verified chore group owning the aggregate hold.</summary>
    public static ChoreWarning? ChoreCountdown(
        CompiledPolicy policy, DeviceStatus status, IReadOnlyList<ChoreOccurrence> chores, DateTimeOffset now)
    {
        if (policy.DontBlock || status.Window is not { DeviceLocked: false, ChoreWillHold: [_, ..] } window)
        {
            return null;
        }
        var remaining = window.End - now;
        if (remaining <= TimeSpan.Zero || remaining > TimeSpan.FromMinutes(WarningLadder.Minutes[0]))
        {
            return null;
        }
        // Mission photos and minimum-one transitions are named by their signed consequence, but they are
        // never a previewable checklist exception. Omitting a due photo must not invent a mixed tile count.
        var outstanding = chores
            .Where(chore => chore.IsOutstanding &&
                chore.DueAt <= window.End &&
                chore.Holds.Any(group => window.ChoreWillHold.Contains(group, StringComparer.OrdinalIgnoreCase)))
            .OrderBy(chore => chore.DueAt)
            .ToArray();
        var closing = outstanding.Where(chore => chore.DueAt == window.End).ToArray();
        var representatives = closing.Length > 0 ? closing : outstanding;
        return new(new(
                $"chore/{window.End.ToUnixTimeSeconds()}",
                window.End,
                // A multi-group close keeps the signed aggregate decision; the row chips carry the group detail.
                window.ChoreWillHold[0],
                Math.Max(0, (int)Math.Ceiling(remaining.TotalMinutes))),
            representatives,
            window.ChoreWillHold);
    }

    /// <summary>The first future exact aggregate moment at which this verified chore is ordinarily held.</summary>
    public static DateTimeOffset? NextChoreHold(CompiledPolicy policy, ChoreOccurrence chore, DateTimeOffset now)
    {
        if (policy.DontBlock || !chore.IsOutstanding)
        {
            return null;
        }
        return policy.Windows
            .Where(window => window.End > now &&
                window.ChoreWillHold is [_, ..] holds &&
                chore.Holds.Any(group => holds.Contains(group, StringComparer.OrdinalIgnoreCase)))
            .OrderBy(window => window.End)
            .Select(window => (DateTimeOffset?)window.End)
            .FirstOrDefault();
    }

    private static DateTimeOffset Max(DateTimeOffset first, DateTimeOffset second) => first > second ? first : second;

    public static WarningCountdown? Countdown(
        CompiledPolicy policy, DeviceStatus status, string cluster, DateTimeOffset now)
    {
        if (AppGroups.IsAlwaysShut(cluster) ||
            status.Window is not { DeviceLocked: false } window ||
            window.Postures.GetValueOrDefault(cluster)?.IsOpen != true)
        {
            return null;
        }
        DateTimeOffset? deadline = null;
        var identity = window.Id;
        var reportedCluster = cluster;
        // Computed from the same engine and clock the gate answers in. A client countdown cache could cross 0:00 but the same bank could still leave minutes.
        if (policy.EffectiveMinutesLeft(window, cluster, status.MinutesUsedToday) is int limited and <= 15)
        {
            deadline = now.AddMinutes(limited);
            if (policy.DeviceMinutesLeft(window, cluster, status.MinutesUsedToday) == limited)
            {
                // The exhausted device bank ends the whole window even when another group still has minutes.
                identity = window.DateKey + "/day/__windowsTotal";
                reportedCluster = "windows";
            }
            else
            {
                identity = window.DateKey + "/day/" + policy.Pool(cluster);
            }
        }
        var followingWindow = policy.Windows.FirstOrDefault(candidate => candidate.Start >= window.End);
        if (followingWindow is not null &&
            (followingWindow.DeviceLocked || followingWindow.Postures.GetValueOrDefault(cluster)?.IsOpen != true) &&
            window.WarningStart < window.End &&
            now >= window.WarningStart)
        {
            if (deadline is not { } exhausted || window.End < exhausted)
                (deadline, identity, reportedCluster) = (window.End, window.Id, cluster);
        }
        if (deadline is null)
        {
            return null;
        }
        var minutes = Math.Max(0, (int)Math.Ceiling((deadline.Value - now).TotalMinutes));
        return minutes > Minutes[0]
            ? null
            : new(identity, deadline.Value, reportedCluster, minutes);
    }
}
