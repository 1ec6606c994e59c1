using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gates.Core;

/// The whole snapshot: every zone, every day, already in the child's timezone. The phone never
/// resolves zones and never sees a description — that is the private-zones boundary.
public sealed record OwnPlan(
    string Version,
    string PlanId,
    string Name,
    string TimeZoneIdentifier,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<OwnZoneWindow> Windows,
    string? ParentName = null)
{
    /// Calendar reminders carried with an own plan, so its "start now" nudges survive a suspended
    /// app. Neither reminders nor cover is silenceable: only the per-window choice is the child's.
    public IReadOnlyList<DeviceReminder> CalendarReminders { get; init; }
        = Array.Empty<DeviceReminder>();

    /// Tokenized wire names (`downtime`, `kids-lock`, …) from the optional `features` array.
    public IReadOnlyList<string> Features { get; init; }

    /// Monitored client versions (`client-versions` feature): each present AND mismatching is real
    /// drift. Presence-gated like every per-item bit.
    public ClientVersions ClientVersions { get; init; } = ClientVersions.None;

    /// The snapshot's ETag for its calendarReminders block (see OwnPlanClient): the 304 proof that
    /// lets a poll skip re-downloading and writing that block. Null = unproven.
    public string? CalendarRemindersETag { get; init; }

    /// True iff a poll's freshly fetched ETag names the same reminders block this plan carries — the
    /// one case where holding them forward costs nothing and serves the child offline. Legacy 200s
    /// carry no ETag, so "no proof" decays like a stale key: the block is dropped, not trusted.
    public bool HoldsCalendarReminders(string? heldETag)
        => CalendarRemindersETag is { } etag && heldETag is { } held && Bare(etag) == Bare(held);

    /// <summary>
    /// Weak and strong forms compare equal, so W/"abc" and "abc" both reduce to abc.
    /// </summary>
    private static string Bare(string tag)
        => (tag.StartsWith("W/", StringComparison.Ordinal) ? tag[2..] : tag).Trim('"');

    /// The window holding `now`, or null in the gap between two windows.
    public OwnZoneWindow? Current(DateTimeOffset now)
        => Windows.FirstOrDefault(window => window.Contains(now));

    /// Today's windows in the child's own day, whichever clock the caller sits on.
    public IReadOnlyList<OwnZoneWindow> Today(DateTimeOffset now)
    {
        // The current window's own DateKey wins over converting now, so a window running past
        // midnight still counts toward the day it was planned on.
        var dateKey = Current(now)?.DateKey ?? PolicyTime.Convert(now, TimeZoneIdentifier)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return Windows.Where(window => window.DateKey == dateKey).OrderBy(window => window.Start).ToArray();
    }
}

public static class OwnPlanParser
{
    public static OwnPlan Parse(string json)
    {
        // Every value is copied out before the document is disposed, so no JsonElement outlives
        // it.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing windows array throws KeyNotFoundException, not JsonException. Sorting by Start
        // makes Current return the earliest matching window.
        var windows = root.GetProperty("windows").EnumerateArray().Select(item =>
        {
            var zoneId = Required(item, "zoneID");
            var zoneName = Required(item, "zoneName");
            var dateKey = Required(item, "dateKey");
            var start = item.GetProperty("start").GetDateTimeOffset();
            var end = item.GetProperty("end").GetDateTimeOffset();
            // One unknown choice fails the whole snapshot instead of skipping that window.
            var choice = Required(item, "choice") switch
            {
                "quiet" => OwnChoice.Quiet,
                "remind" => OwnChoice.Remind,
                "cover" => OwnChoice.Cover,
                var other => throw new JsonException($"Unknown own-plan choice: {other}"),
            };

            return new OwnZoneWindow(
                zoneId,
                zoneName,
                dateKey,
                start,
                end,
                choice,
                Instant(item, "reminderAt"),
                Instant(item, "coverAt"));
        }).OrderBy(window => window.Start).ToArray();

        // Zero-length windows are rejected along with reversed ones, so every window holds at
        // least one instant.
        if (windows.Any(window => window.End <= window.Start))
        {
            throw new JsonException("An own-plan zone ends before it starts");
        }

        var parentName = Text(root, "parentName");
        // Version, planID and name fall back to "" when absent. Only the time zone and generatedAt
        // are required at the root.
        return new OwnPlan(
            Text(root, "version") ?? "",
            Text(root, "planID") ?? "",
            Text(root, "name") ?? "",
            Required(root, "timeZoneIdentifier"),
            root.GetProperty("generatedAt").GetDateTimeOffset(),
            windows,
            string.IsNullOrWhiteSpace(parentName) ? null : parentName.Trim())
        {
            Features = FeatureBits.Parse(root),
            ClientVersions = Gates.Core.ClientVersions.Parse(root),
            CalendarRemindersETag = Text(root, "calendarRemindersETag"),
        };
    }

    /// <summary>
    /// A missing, null or non-string value gives null, but a string that won't parse as a date
    /// still throws.
    /// </summary>
    private static DateTimeOffset? Instant(JsonElement item, string name)
        => item.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetDateTimeOffset()
            : null;

    private static string? Text(JsonElement item, string name)
        => item.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// An empty string counts as missing.
    /// </summary>
    private static string Required(JsonElement item, string name)
        => Text(item, name) is { Length: > 0 } value ? value : throw new JsonException($"Missing {name}");
}

/// The child's own per-window answers, kept apart from the family policy and the key fence. A new
/// snapshot never overwrites them; entries go only when their window has clearly passed.
public sealed class OwnPlanChoices
{
    public Dictionary<string, DateTimeOffset> KeptGoingUntil { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> Done { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> Reminded { get; set; } = new(StringComparer.Ordinal);
    public DateTimeOffset? PausedFrom { get; set; }
    public DateTimeOffset? PausedUntil { get; set; }

    public void Prune(DateTimeOffset now)
    {
        // The cut uses the UTC date, not the child's zone. Keys dated two days before today's UTC
        // date are kept, and anything earlier goes.
        var oldest = now.UtcDateTime.Date.AddDays(-2).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Window keys end with their own DateKey (zone/day), so the part after the last '/' tests
        // "before the oldest kept day"; dates are fixed-width, which makes ordinal order chronological.
        foreach (var key in KeptGoingUntil.Keys.Where(key => string.CompareOrdinal(key[(key.LastIndexOf('/') + 1)..], oldest) < 0).ToArray())
        {
            KeptGoingUntil.Remove(key);
        }

        // A key with no '/' gives LastIndexOf -1, so the whole key is compared as the date.
        Done.RemoveWhere(key => string.CompareOrdinal(key[(key.LastIndexOf('/') + 1)..], oldest) < 0);
        Reminded.RemoveWhere(key => string.CompareOrdinal(key[(key.LastIndexOf('/') + 1)..], oldest) < 0);
        // A pause is dropped only once its end lies more than a day in the past.
        if (PausedUntil is { } paused && paused < now.AddDays(-1))
        {
            PausedUntil = null;
            PausedFrom = null;
        }
    }
}
