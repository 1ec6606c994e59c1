namespace Gates.Core;

/// <summary>One of the kid's bounties with its clock running.</summary>
/// <param name="ReturnedAt">When the parent handed it back, if they did; <see cref="ReturnNote"/> says why.</param>
public sealed record HeldBounty(string Id, string Title, DateTimeOffset DueAt, DateTimeOffset? ReturnedAt = null, string? ReturnNote = null);

/// <summary>A tray notice, announced once per <see cref="Key"/>.</summary>
public sealed record BountyNotice(string Key, DateTimeOffset At, string Title, string Body, bool DueSoon)
{
    /// <summary>The shorter line for the tray row; the tray shows <see cref="Body"/> without one.</summary>
    public string? TrayLine { get; init; }
}

/// <summary>The bounty board's notices, the counterpart of <see cref="SendTask.Notices"/>.</summary>
public static class BountyNotices
{
    /// <summary>The notices owed for the kid's held bounties: one handed back, or one due within the
    /// warning ladder's first step, stamped with the snapshot clock.</summary>
    public static IReadOnlyList<BountyNotice> For(DashboardSnapshot snapshot)
    {
        var now = snapshot.ServerTime;
        var zone = snapshot.Policy.TimeZoneIdentifier;
        return snapshot.Bounties.Mine
            .Where(bounty => bounty.ReturnedAt is not null || bounty.DueAt > now && bounty.DueAt - now <= TimeSpan.FromMinutes(WarningLadder.Minutes[0]))
            .Select(bounty =>
            {
                if (bounty.ReturnedAt is { } returned)
                {
                    return new BountyNotice("bounty/" + bounty.Id + "/returned/" + returned.ToUnixTimeSeconds(), now, bounty.Title, GatesCopy.BountyReturned(bounty.ReturnNote), false);
                }
                var minutes = (int)Math.Ceiling((bounty.DueAt - now).TotalMinutes);
                return new BountyNotice("bounty/" + bounty.Id + "/dueSoon/" + bounty.DueAt.ToUnixTimeSeconds(), now, bounty.Title,
                    GatesCopy.BountyDueSoon(bounty.Title, bounty.DueAt, zone, minutes), true)
                {
                    TrayLine = GatesCopy.BountyTrayLine(minutes, PolicyTime.Clock(bounty.DueAt, zone)),
                };
            })
            .ToArray();
    }
}

/// <summary>Which device reminder the tray announces.</summary>
public static class ReminderDelivery
{
    /// <summary>The newest due reminder not yet in <paramref name="seen"/>, several sharing its bundle told as one
    /// (<see cref="GatesCopy.Bundle.Soon"/>), or null. Every due reminder's <see cref="DeviceReminder.BundleKey"/> is
    /// added to <paramref name="seen"/>, so an older one is never announced after a newer one.</summary>
    public static DeviceReminder? TakeLatestUnseen(IReadOnlyList<DeviceReminder> reminders, ISet<string> seen,
        DateTimeOffset serverTime, string? timeZoneIdentifier)
    {
        var due = reminders.Where(item => item.At <= serverTime && !seen.Contains(item.BundleKey)).ToArray();
        if (due.Length == 0) return null;
        var latest = due.MaxBy(item => item.At)!;
        var bundle = due.Where(item => item.BundleKey == latest.BundleKey).ToArray();
        foreach (var item in due) seen.Add(item.BundleKey);
        if (bundle.Length == 1) return latest;
        var (title, body) = GatesCopy.Bundle.Soon(bundle, timeZoneIdentifier!);
        return latest with { Title = title, Body = body };
    }
}
