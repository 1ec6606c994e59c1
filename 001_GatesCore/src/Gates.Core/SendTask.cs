using System.Text.Json;

namespace Gates.Core;

/// <summary>The deadline a send-task choice would hand the kid — the Mac resolves it against the policy
/// clock, the instant itself either way being absolute.</summary>
/// <param name="Kind">Which of the bubble's choices this is.</param>
/// <param name="At">The instant the task comes due.</param>
/// <param name="Zone">The boundary's zone for a <see cref="SendTaskDueKind.BeforeZone"/> framing;
/// <c>null</c> otherwise.</param>
/// <param name="ZoneName">The child-facing name of <paramref name="Zone"/>, for the receipt and the
/// bounty notice.</param>
public sealed record SendTaskDue(
    SendTaskDueKind Kind,
    DateTimeOffset At,
    string? Zone = null,
    string? ZoneName = null);

/// <summary>A kid's own task as it rides the heartbeat, decoded through <see cref="SendTask.Read"/>.</summary>
/// <param name="Id">The row's own identifier — <c>own-</c> plus the submitted stamp.</param>
/// <param name="Title">The child's words, already trimmed.</param>
/// <param name="DueTime">The local clock time the task is due, <c>HH:mm</c>; mutually exclusive with
/// <paramref name="DueZone"/>.</param>
/// <param name="DueZone">The pause-zone the task is due before.</param>
/// <param name="RequestId">The submitted stamp the receipt keys by.</param>
public sealed record OwnTaskRequest(string Id, string Title, string? DueTime, string? DueZone, string? RequestId);

/// <summary>The send-a-task bubble's logic, both clients' shared half: the due choices a clock and
/// schedule make today, the request a choice becomes, and the decode the heartbeat's file goes
/// through.</summary>
public static class SendTask
{
    /// <summary>The Mac's upload bound — both ends reject past the same edge.</summary>
    public const int MaxTitleLength = 120;

    /// <summary>The pause zones worth a "before …" due.</summary>
    public static readonly IReadOnlySet<string> DueZones = new HashSet<string>(StringComparer.Ordinal)
    {
        "morning", "school", "lunch", "afterSchool", "dinner", "afterDinner", "downtime", "bedtime",
    };

    /// <summary>The shortest headroom a <see cref="SendTaskDueKind.BeforeZone"/> choice is offered
    /// with: below it the task would land due, not beaten.</summary>
    public static readonly TimeSpan ShortestZoneLead = TimeSpan.FromMinutes(15);

    /// <summary>The ordered choices for one bubble: now, the next listed pause-zone's start today, an
    /// hour out.</summary>
    public static IReadOnlyList<SendTaskDue> Choices(
        IEnumerable<ScheduleWindow> windows, DateTimeOffset now, string timeZone)
    {
        // Now always comes first and InAnHour always last; a zone choice sits between them only
        // when one qualifies.
        List<SendTaskDue> due = [new(SendTaskDueKind.Now, now)];
        ScheduleWindow? zone = NextZoneStart(windows, now, timeZone);
        if (zone is not null)
        {
            due.Add(new(SendTaskDueKind.BeforeZone, zone.Start, zone.Zone, GatesCopy.ZoneName(zone)));
        }

        // If an hour out crosses midnight, DueClock shows 23:59, so the choice stays due today.
        due.Add(new(SendTaskDueKind.InAnHour, now.AddHours(1)));
        return due;
    }

    /// <summary>The next listed <see cref="DueZones"/> zone that starts today with at least
    /// <see cref="ShortestZoneLead"/> to go — a boundary past today's date ends the search.</summary>
    private static ScheduleWindow? NextZoneStart(IEnumerable<ScheduleWindow> windows, DateTimeOffset now, string timeZone)
    {
        // Sorting by start makes the walk chronological, so "next" means earliest.
        ScheduleWindow[] ordered = windows.OrderBy(window => window.Start).ToArray();
        // The zone already running at now seeds the comparison, so a later window of that same
        // zone is not a new boundary. When no window covers now, the first future window always
        // counts as a boundary.
        string? zone = ordered.LastOrDefault(window => window.Start <= now && now < window.End)?.Zone;
        // "Today" is the policy clock's date, not the machine's or UTC.
        DateTime today = PolicyTime.Convert(now, timeZone).Date;
        foreach (ScheduleWindow window in ordered.Where(window => window.Start > now))
        {
            // The zone advances even for windows skipped below, so a repeat of a skipped zone
            // still opens no boundary.
            string? previous = zone;
            zone = window.Zone;

            // A window continuing the previous window's zone opens no boundary.
            if (window.Zone == previous)
            {
                continue;
            }

            // Only the first boundary on a later date ends the search. Same-zone continuations
            // past midnight never reach this check.
            if (PolicyTime.Convert(window.Start, timeZone).Date != today)
            {
                return null;
            }

            // With now 07:50 and a school start at 08:00, the lead is only 10 minutes, so that
            // boundary is passed over and the next one is tried.
            if (window.Start - now >= ShortestZoneLead && DueZones.Contains(window.Zone))
            {
                return window;
            }
        }

        return null;
    }

    /// <summary>The clock a choice's deadline shows on — <c>HH:mm</c>, or <c>23:59</c> when the deadline
    /// falls on another day than today.</summary>
    public static string DueClock(SendTaskDue due, DateTimeOffset now, string timeZone)
        => PolicyTime.Convert(due.At, timeZone).Date != PolicyTime.Convert(now, timeZone).Date
            ? "23:59"
            : PolicyTime.Clock(due.At, timeZone);

    /// <summary>The request a choice and a title become; <paramref name="stamp"/> doubles as the id suffix
    /// and the request id the receipt waits on.</summary>
    public static OwnTaskRequest Request(string title, SendTaskDue due, DateTimeOffset now, string timeZone, string stamp)
        => due.Kind == SendTaskDueKind.BeforeZone && due.Zone is { } zone
            ? new OwnTaskRequest("own-" + stamp, title.Trim(), null, zone, stamp)
            : new OwnTaskRequest("own-" + stamp, title.Trim(), DueClock(due, now, timeZone), null, stamp);

    /// <summary>Decodes one request element the way the Mac's decoder does; <c>null</c> means malformed.</summary>
    public static OwnTaskRequest? Read(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A present but non-string value reads as absent, so a numeric id fails the same way a
        // missing one does.
        string? String(string name)
            => root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        // The title is trimmed before its length is checked. A whitespace-only title is rejected,
        // and the 120 limit counts UTF-16 chars after trimming.
        string? text = String("title")?.Trim();
        string? dueTime = String("dueTime");
        string? dueZone = String("dueZone");
        // Exactly one of dueTime and dueZone must be present; both or neither makes the element
        // malformed.
        if (String("id") is not { } id || !IsIdentifier(id) ||
            String("requestId") is not { } requestId || !IsIdentifier(requestId) ||
            text is not { Length: > 0 and var length } || length > MaxTitleLength ||
            (dueTime is null) == (dueZone is null))
        {
            return null;
        }

        // Matching is ordinal, so "Bedtime" is rejected while "bedtime" passes.
        if (dueZone is not null && !DueZones.Contains(dueZone))
        {
            return null;
        }

        // Two-digit hours are required: "07:05" passes, but "7:05" and "24:00" fail.
        if (dueTime is not null && !TimeOnly.TryParseExact(dueTime, "HH:mm", out _))
        {
            return null;
        }

        // The returned title is the trimmed one. Ids and the due fields are kept exactly as read.
        return new OwnTaskRequest(id, text, dueTime, dueZone, requestId);
    }

    /// <summary>One to a hundred ASCII letters, digits, hyphens or underscores.</summary>
    public static bool IsIdentifier(string value)
        => value.Length is > 0 and <= 100 && value.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    /// <summary>The bounty notices still owed for a snapshot's sent-and-unfinished chores, stamped with
    /// the snapshot clock.</summary>
    public static IReadOnlyList<BountyNotice> Notices(DashboardSnapshot snapshot)
        => snapshot.Chores
            .Where(chore => chore.Sent && chore.IsOutstanding)
            .Select(chore => new BountyNotice(
                "sent/" + (chore.DateKey ?? snapshot.DateKey) + "/" + chore.Id,
                snapshot.ServerTime,
                GatesCopy.SendTask.SentTitle(chore.SentBy),
                GatesCopy.SendTask.SentBody(
                    chore.Title, When(chore, snapshot.ServerTime, snapshot.Policy.TimeZoneIdentifier)),
                false))
            .ToArray();

    /// <summary>An occurrence's when-clause: the appointed boundary's child-facing name, else due straight
    /// away once its instant has passed, else the instant's clock time.</summary>
    public static string When(ChoreOccurrence chore, DateTimeOffset now, string timeZone)
        => chore.Zone.Length > 0
            ? GatesCopy.ChoreDueBefore(GatesCopy.ZoneName(chore.Zone))
            : now >= chore.DueAt
                ? GatesCopy.SendTask.DueNow
                : GatesCopy.ChoreDue(chore.DueAt, timeZone);
}
