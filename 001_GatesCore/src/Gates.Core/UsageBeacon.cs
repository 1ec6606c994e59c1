/*
 * Defines the feature names the PC client reports and checks that feature strings are well formed.
 * It also shapes up to fifty beacons into the upload body, with UTC timestamps to the second.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Gates.Core;

/// <summary>
/// A coarse feature signal.
/// Contains no location, child identity, gate context, or window title.
/// </summary>
public sealed record UsageBeacon(string Feature, DateTimeOffset At);

public static partial class UsageBeacons
{
    public const string WindowOpen = "pc.window.open";
    public const string TrayOpen = "pc.tray.open";
    public const string GateShown = "pc.gate.shown";
    public const string NotifyParentOpen = "pc.notify-parent.open";
    public const string ChecklistOpen = "pc.checklist.open";
    public const string StuckOpen = "pc.stuck.open";
    public const string LogOpen = "pc.log.open";
    public const string FeedbackOpen = "pc.feedback.open";
    public const string OwnCoverShown = "pc.own-cover.shown";

    /// <summary>
    /// Seven days less ten minutes; the queue drops beacons older than this before building a
    /// batch.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7) - TimeSpan.FromMinutes(10);
    public const int MaxItemsPerRequest = 50;

    /// <summary>
    /// A lowercase letter or digit, then up to 47 lowercase letters, digits, dots or hyphens, so
    /// names run from 1 to 48 characters.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9.-]{0,47}$", RegexOptions.CultureInvariant)]
    private static partial Regex FeaturePattern();

    public static bool IsValidFeature(string? feature)
        => feature is not null && FeaturePattern().IsMatch(feature);

    /// <summary>Returns the exact server body shape without interpreting the beacons.</summary>
    public static object Body(IEnumerable<UsageBeacon> beacons) => new
    {
        beacons = beacons.Take(MaxItemsPerRequest).Select(beacon => new
        {
            feature = beacon.Feature,
            at = beacon.At.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
        }).ToArray()
    };
}
