using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Gates.Core;

/// <summary>Everything one kid's dashboard needs, in one place.</summary>
/// <param name="Apps">A day's usage by app.</param>
/// <param name="RawJson">The wire body this was decoded from, kept verbatim; never serialized.</param>
/// <param name="Reassignment">Set when this device's identity was reassigned.</param>
public sealed record DashboardSnapshot(
    string KidName,
    string DeviceId,
    string DateKey,
    CompiledPolicy Policy,
    DeviceStatus Current,
    IReadOnlyDictionary<string, int> MinutesUsedToday,
    IReadOnlyList<AppUsageSummary> Apps,
    IReadOnlyList<AccessRequest> Requests,
    DateTimeOffset ServerTime,
    [property: JsonIgnore] string RawJson = "",
    DeviceReassignment Reassignment = null)
{
    /// <summary>The device's app classifier. Runtime-only, never serialized.</summary>
    [JsonIgnore]
    public AppClassifier Classifier { get; init; } = new([]);

    /// <summary>A revision over what the dashboard page shows of this snapshot. Runtime-only, never serialized.</summary>
    [JsonIgnore]
    public string ChangeRevision { get; init; }

    public IReadOnlyList<DeviceReminder> Reminders { get; init; } = [];
    public DeviceNotificationPreferences NotificationPreferences { get; init; } = new(true, true);
    public bool ScreenTimeOff { get; init; }
    public string ScreenTimeOnAt { get; init; }
    /// <summary>Every chore occurrence for this device.</summary>
    public IReadOnlyList<ChoreOccurrence> Chores { get; init; } = [];
    /// <summary>Whether the server reported chores at all, so an empty <c>Chores</c> means nothing is due.</summary>
    public bool ChoresKnown { get; init; }
    public ServerSafetyRelease SafetyRelease { get; init; }
    /// <summary>The devices that answer photo challenges.</summary>
    public IReadOnlyList<PhotoDevice> PhotoDevices { get; init; } = [];
    /// <summary>The excuse requests for this device.</summary>
    public IReadOnlyList<ExcuseRequest> ExcuseRequests { get; init; } = [];
    /// <summary>The parent's plan for the day, already resolved; <c>null</c> when the snapshot carries none.</summary>
    public ReminderPlan ReminderPlan { get; init; }
    public ExcuseRequest ExcuseRequestFor(ChoreOccurrence chore) => ExcuseRequests
        .Where(ask => string.Equals(ask.ChoreId, chore.Id, StringComparison.Ordinal) && string.Equals(ask.Date, chore.DateKey ?? DateKey, StringComparison.Ordinal))
        .OrderByDescending(ask => ask.At)
        .FirstOrDefault();

    /// <summary>The kid's bounty board and the parent's shopping queue, as of this snapshot.</summary>
    public BountyStatus Bounties { get; init; } = BountyStatus.None;
    public int? ShoppingToBuy { get; init; }
    /// <summary>The family's signing key for a photo's nonce, and the photo relay revision.</summary>
    public ServerPhotoKey PhotoKey { get; init; }
    public string PhotoRelayRevision { get; init; }
    /// <summary>The versions of the client programs for this device.</summary>
    public ClientVersions ClientVersions { get; init; } = ClientVersions.None;
    /// <summary>The ids of the feature gates that are on.</summary>
    public IReadOnlyList<string> Features { get; init; }
    public bool FeatureOn(string id) => FeatureBits.IsOn(Features, id);

    /// <summary>The latest parent sign-in for this device.</summary>
    public ParentSignIn ParentSignIn { get; init; }

    /// <summary>Which device answers photo challenges, so the dashboard can name it (null when none is reporting).</summary>
    public string PhotoDeviceName => PhotoDevices.FirstOrDefault() is { } photo ? GatesCopy.OwnDeviceName(photo, KidName) : null;

    /// <summary>Whether a chore can be marked done right here. One that needs a photo can't; a chore this snapshot doesn't know about reads as checkable.</summary>
    public bool CanCheckOffHere(string choreId) => ChoreToCheck(choreId) is not { NeedsPhoto: true };

    /// <summary>The occurrence Done would resolve: an outstanding copy first, else whatever copy there is.</summary>
    public ChoreOccurrence ChoreToCheck(string choreId)
    {
        var copies = Chores.Where(chore => string.Equals(chore.Id, choreId, StringComparison.Ordinal)).ToArray();
        return copies.FirstOrDefault(chore => chore.IsOutstanding) ?? copies.FirstOrDefault();
    }

    /// <summary>The date key of the chore a kid checks off late (null for today's): only an outstanding copy from last night carries its day.</summary>
    public string CheckDate(string choreId) => ChoreToCheck(choreId) is { IsOutstanding: true, FromLastNight: true } late ? late.DateKey : null;

    /// <summary>The snapshot with one outstanding, phone-checkable chore marked done locally, keyed by the chore's id and, optionally, its day; holds are lifted afterwards. Returns the same instance when there's nothing to change.</summary>
    public DashboardSnapshot WithChoreDone(string choreId, string dateKey, DateTimeOffset at)
    {
        var changed = false;
        var updated = Chores.Select(chore =>
        {
            if (changed || !chore.IsOutstanding || chore.NeedsPhoto || !string.Equals(chore.Id, choreId, StringComparison.Ordinal) || (dateKey is not null && !string.Equals(chore.DateKey, dateKey, StringComparison.Ordinal))) return chore;
            changed = true;
            return chore with { State = ChoreState.Done, DoneAt = at };
        }).ToArray();
        return changed ? (this with { Chores = updated }).WithChoreHoldsLifted() : this;
    }

    /// <summary>If no overdue chore still holds a group, the view with every chore-gated window opened to its underlying postures, its gate reason and pending chore hold cleared. Returns the same instance otherwise.</summary>
    public DashboardSnapshot WithChoreHoldsLifted()
    {
        if (OverdueChores(ServerTime).Any(chore => chore.Holds.Count > 0)) return this;
        var lifted = false;
        var windows = Policy.Windows.Select(window =>
        {
            if (window?.PolicyGateReason is not GateReason.Chores || window.UnderlyingPostures is not { } underlying) return window;
            lifted = true;
            return window with
            {
                Postures = underlying,
                ShutClusters = [.. underlying.Where(item => !item.Value.IsOpen).Select(item => item.Key)],
                PolicyGateReason = null,
                GateMode = GateMode.Apps,
                ChoreWillHold = null,
            };
        }).ToArray();
        return lifted ? this with { Policy = Policy with { Windows = windows } } : this;
    }

    /// <summary>The first outstanding chore in due-time order — what the "Next" line points at.</summary>
    public ChoreOccurrence NextChore() => Chores.Where(chore => chore.IsOutstanding).OrderBy(chore => chore.DueAt).FirstOrDefault();

    /// <summary>The first overdue chore holding this toggle group closed now, if any.</summary>
    public ChoreOccurrence ChoreHolding(string cluster) => OverdueChores(ServerTime).FirstOrDefault(chore => chore.Holds.Contains(cluster, StringComparer.OrdinalIgnoreCase));

    /// <summary>Every unfinished chore that is overdue now, in time order.</summary>
    public IReadOnlyList<ChoreOccurrence> OverdueChores(DateTimeOffset now) => Chores.Where(chore => chore.IsOverdue(now)).OrderBy(chore => chore.DueAt).ToArray();

    /// <summary>The distinct groups held by overdue chores; null when neither the server nor the device says anything about chores.</summary>
    public IReadOnlyList<string> TaskHeldGroups(DateTimeOffset now) => ChoresKnown || Current.ActualTaskHolds is not null || Chores.Count > 0
        ? OverdueChores(now).SelectMany(chore => chore.Holds).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        : null;

    /// <summary>The latest request made since the start of the current window's stretch of adjoining windows in the same zone.</summary>
    public AccessRequest CurrentRequest()
    {
        if (Current.Window is not { } window) return null;
        var zoneStart = window.Start;
        while (Policy.Windows.FirstOrDefault(item => item.End == zoneStart && item.Start < zoneStart && string.Equals(item.Zone, window.Zone, StringComparison.OrdinalIgnoreCase)) is { } previous) zoneStart = previous.Start;
        return Requests.Where(request => request.ActivityAt >= zoneStart).OrderByDescending(request => request.ActivityAt).FirstOrDefault();
    }

    /// <summary>The snapshot as of a later moment: the window re-resolved from the same schedule (so the kid's page flips at the window edge without a heartbeat), usage cleared when the window belongs to another day.</summary>
    public DashboardSnapshot At(DateTimeOffset now)
    {
        var window = Policy.ActiveWindow(now);
        var usage = window is not null && window.DateKey != DateKey ? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) : MinutesUsedToday;
        return this with { ServerTime = now, Current = Current with { Window = window, MinutesUsedToday = usage, SnoozeWeek = Current.SnoozeWeek?.At(now, Policy), ActualTaskHolds = TaskHeldGroups(now) } };
    }

    /// <summary>The snapshot with the policy's reminder windows applied, when the policy doesn't block.</summary>
    public DashboardSnapshot ForReminders()
    {
        if (!Policy.DontBlock || Policy.ReminderWindows is null) return this;
        var banded = Policy.ForReminders();
        return this with { Policy = banded, Current = Current with { Window = banded.ActiveWindow(ServerTime) } };
    }

    public DashboardSnapshot WithHeartbeat(HeartbeatResponse response) => (this with
    {
        DateKey = response.DateKey,
        MinutesUsedToday = response.MinutesUsedToday,
        ServerTime = response.ServerTime
    }).At(response.ServerTime);
}
