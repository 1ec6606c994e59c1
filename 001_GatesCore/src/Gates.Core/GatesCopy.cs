/*
 * Turns app and policy state into the sentences a parent or child reads. Each member picks a
 * dotted copy path for a state and fills its named placeholders, mostly through Text or Format,
 * with Has guarding paths that may be absent. Group wording resolves through GroupText, which
 * reads the variant source stored by UseGroupVariant; until that is set, every group uses its
 * default wording. Clock times go through PolicyTime in the family's time zone, or through the
 * machine's local time where LocalClock gets no zone. The nested Bundle, Own, Plan and SendTask
 * classes build reminder balloons, the kid's own schedule, chore-reminder plans and self-added
 * task lines.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Gates.Core;

// ──────────────────────────────────────────────────────────────────────────
// Everything a parent or a child reads.
//
// The wording lives in the copy file, not here. What stays in code is what
// decides: which line for which state, which group a word describes, and how
// a count or a time is written in.
// ──────────────────────────────────────────────────────────────────────────

public static class GatesCopy
{
    /// <summary>
    /// Reads Vocabulary.Current on every access rather than caching it, so each line is built from
    /// whatever Current holds at the moment of the call.
    /// </summary>
    static Vocabulary Words => Vocabulary.Current;

    /// <summary>
    /// The single lookup behind every fixed line in this class; the argument is a dotted path such
    /// as "snooze.took", not display text.
    /// </summary>
    static string Text(string path) => Vocabulary.T(path);
    /// <summary>
    /// Placeholders are passed by name as tuples such as ("minutes", 5). Values are typed object,
    /// so callers pass ints either raw or already written through Number with Vocabulary.Culture.
    /// </summary>
    static string Format(string path, params (string Name, object Value)[] values) => Vocabulary.T(path, values);

    /// Whether the copy file names this.
    static bool Has(string path) => Words.TextOrNull(path) is not null;

    /// <summary>
    /// RequestSent also serves as RequestResult's answer for pending and any other state that has
    /// no result line of its own.
    /// </summary>
    public static string NotifyParent => Text("requests.kidButton");
    public static string RequestSent => Text("requests.kidSent");
    public static string Snoozed => Text("snooze.took");

    /// One sentence, the same on every surface.
    public static string Connection(bool? serverConnected, bool hasCachedPolicy, ProtectionMode protectionMode = ProtectionMode.Active) => serverConnected switch
    {
        true => Text("freshness.connection.online"),

        false when hasCachedPolicy && protectionMode != ProtectionMode.Active => Text("freshness.connection.offlineProtectionOff"),
        false when hasCachedPolicy => Text("freshness.connection.offlineCached"),
        false => Text("freshness.connection.offlineWaiting"),

        null when hasCachedPolicy && protectionMode != ProtectionMode.Active => Text("freshness.connection.checkingProtectionOff"),
        null when hasCachedPolicy => Text("freshness.connection.checkingCached"),
        null => Text("freshness.connection.checking"),
    };

    /// <summary>
    /// Also the fallback window title and the name GroupName gives the "tempo" cluster.
    /// </summary>
    public static string AppName => Text("copy.appName");

    /// <summary>
    /// A null or empty kid name gives the bare app name instead of a title with an empty slot.
    /// </summary>
    public static string WindowTitle(string kid) => kid is { Length: > 0 }
        ? Format("copy.windowTitle", ("kid", kid))
        : AppName;

    /// <summary>
    /// The name path is tested with Has before Text is called, so a zone id with no entry is shown
    /// as the raw id rather than looked up.
    /// </summary>
    public static string ZoneName(string zone) => Has($"zones.{zone}.name") ? Text($"zones.{zone}.name") : zone;

    /// The zone a window is known by.
    ///
    /// Only for the weekend windows: an "After school" window there reads as free time.
    public static string ZoneName(ScheduleWindow window)
    {
        // The pattern binds before &&: this is Zone == "afterSchool" AND TemplateId being either
        // "weekend" or "vacation". A school-day template never qualifies.
        var isWeekendWindow = window.Zone == "afterSchool" && window.TemplateId is "weekend" or "vacation";
        // Only the stock name "After school" is swapped, compared case-insensitively; a window the
        // family renamed keeps its own name on weekends as well.
        return isWeekendWindow && string.Equals(window.ZoneName, "After school", StringComparison.OrdinalIgnoreCase)
            ? Text("copy.freeTime")
            : window.ZoneName;
    }

    /// <summary>
    /// Only the three built-in template ids are translated; any other id, such as one a family
    /// created, is returned unchanged.
    /// </summary>
    public static string TemplateName(string template) =>
        template is "school-day" or "weekend" or "vacation" ? Text($"defaults.templates.{template}.name") : template;

    /// <summary>
    /// Spoken lines exist for 15, 5, 2, 1 and 0 minutes left, drawn from ladder steps 0, 2, 3, 4
    /// and 5; only the 15-minute line names the group. Any other count, 10 for example, returns an
    /// empty string, so there is nothing to say rather than an error.
    /// </summary>
    public static string WarningVoice(int minutes, string cluster) => minutes switch
    {
        15 => Format("ladder.steps.0.voice", ("what", SpokenGroup(cluster))),
        5 => Text("ladder.steps.2.voice"),
        2 => Text("ladder.steps.3.voice"),
        1 => Text("ladder.steps.4.voice"),
        0 => Text("ladder.steps.5.voice"),
        _ => ""
    };

    /// <summary>
    /// Always-shut groups have no opening, so they get the sentence without a time and opensAt is
    /// ignored for them.
    /// </summary>
    public static string Closed(string cluster, string opensAt) =>
        AppGroups.IsAlwaysShut(cluster)
            ? Format("ladder.closedNoOpening", ("closedPhrase", ClosedPhrase(cluster)))
            : Format("ladder.closed", ("closedPhrase", ClosedPhrase(cluster)), ("opensAt", opensAt));

    /// The app the kid asked about, for the gate.
    public static string? HeldAppName(string? name, string? executable)
    {
        // An unknown executable names nothing; the executable is the fallback when there is no name.
        if (string.IsNullOrWhiteSpace(executable) || string.Equals(executable, "unknown.exe", StringComparison.OrdinalIgnoreCase)) return null;
        // A present name wins and is trimmed; the executable is returned as given, without
        // trimming.
        return string.IsNullOrWhiteSpace(name) ? executable : name.Trim();
    }

    /// <summary>
    /// Picks one of three sentences: always-shut groups, groups closed with no known opening
    /// (opensAt null), and groups closed until a time.
    /// </summary>
    public static string AppClosed(string? appName, string cluster, string? opensAt)
    {
        // The always-shut test runs first, so opensAt is not consulted for those groups. "Unnamed"
        // is appended to the key when there is no app name, e.g. "until" becomes "untilUnnamed";
        // every placeholder is passed each time, null ones included.
        var key = AppGroups.IsAlwaysShut(cluster) ? "alwaysShut" : opensAt is null ? "now" : "until";
        return Format($"ladder.appClosed.{key}" + (appName is null ? "Unnamed" : ""),
            ("app", appName), ("group", GroupName(cluster)),
            ("closedPhrase", ClosedPhrase(cluster)), ("opensAt", opensAt));
    }

    public static string ClosedWholeDevice(string opensAt) =>
        Format("ladder.closedWholeDevice", ("opensAt", opensAt));

    public static string ClosedWholeDeviceNoOpening => Text("ladder.closedWholeDeviceNoOpening");

    /// <summary>
    /// Zero and negative counts both read as none left.
    /// </summary>
    public static string SnoozeButton(int remaining) => remaining <= 0
        ? Text("snooze.buttonNoneLeft")
        : Format("snooze.button", ("left", remaining));

    /// <summary>
    /// Settled requests are described from their outcome fields in a fixed order of precedence;
    /// pending ones get a waiting line built from minutes elapsed and minutes remaining before
    /// expiry.
    /// </summary>
    public static string RequestStatus(AccessRequest request, DateTimeOffset now, bool snoozeReady = false, string? unavailableZone = null)
    {
        if (request.State != AccessRequestState.Pending)
        {
            // When the request carries both granted minutes and an unavailable reason, the reason
            // is shown trimmed and with any final full stops removed, so the sentence supplies its
            // own punctuation.
            if (request.Minutes is int granted && request.UnavailableReason is not null)
            {
                var unavailable = request.UnavailableReason.Trim().TrimEnd('.');
                return Format("requests.moreTime.kidUnavailable", ("reason", unavailable));
            }
            // A reason without minutes goes through AskNotApproved instead, which also rewrites a
            // trailing " started".
            if (request.UnavailableReason is not null) return AskNotApproved(request.UnavailableReason);
            // An approval that names both minutes and a cluster states both; an approval missing
            // either falls through to the lines below.
            if (request is { State: AccessRequestState.Approved, Minutes: int minutes, Cluster: { } cluster })
                return Format("requests.moreTime.kidApproved", ("group", GroupName(cluster)), ("minutes", Number(minutes)));
            if (request is { State: AccessRequestState.Declined, DeclineReason: { } reason })
                return Format("requests.kidDeclinedWithReason", ("reason", reason));
            // Order matters: a ready snooze beats the saved-for-zone line, and both beat the
            // generic approved result from RequestResult.
            if (request.State == AccessRequestState.Approved && snoozeReady) return Text("requests.kidApproved");
            if (request.State == AccessRequestState.Approved && unavailableZone is not null)
                return Format("requests.kidApprovedSaved", ("zone", unavailableZone));
            return RequestResult(request.State);
        }

        // Expiry is judged by the clock, so a request still marked pending reads as expired once
        // now reaches ExpiresAt.
        if (now >= request.ExpiresAt) return RequestResult(AccessRequestState.Expired);

        // Elapsed rounds down and remaining rounds up, each clamped at zero. Example: asked at
        // 10:00, expiring at 10:10, now 10:03:30 gives 3 elapsed and 7 remaining (6.5 rounded up).
        // A request time later than now also gives 0 elapsed.
        var elapsed = Math.Max(0, (int)Math.Floor((now - request.At).TotalMinutes));
        var remaining = Math.Max(0, (int)Math.Ceiling((request.ExpiresAt - now).TotalMinutes));
        // Zero elapsed minutes reads as "just now" rather than zero; otherwise a minutes phrase is
        // nested inside the elapsed phrase.
        var elapsedText = elapsed == 0 ? Text("copy.elapsedJustNow") : Format("copy.elapsed", ("duration", Format("copy.durationMinutes", ("minutes", elapsed))));
        var remainingText = remaining == 0 ? Text("copy.durationUnderMinute") : Format("copy.durationMinutes", ("minutes", remaining));
        return Format("requests.kidWaiting", ("elapsed", elapsedText), ("remaining", remainingText));
    }

    /// <summary>
    /// After trimming and dropping final full stops, a reason ending in " started" is read as a
    /// zone name plus that word: "Homework started." becomes the zoneHadStarted sentence with zone
    /// "Homework". The match is case-sensitive and needs the leading space.
    /// </summary>
    public static string AskNotApproved(string reason)
    {
        var sentence = reason.Trim().TrimEnd('.');
        if (sentence.EndsWith(" started", StringComparison.Ordinal))
            sentence = Format("requests.zoneHadStarted", ("zone", sentence[..^" started".Length]));
        return Format("requests.kidUnavailable", ("reason", sentence));
    }

    /// <summary>
    /// Only approved, declined and expired have their own lines; pending and any other state fall
    /// back to the request-sent line.
    /// </summary>
    public static string RequestResult(AccessRequestState state) => state switch
    {
        AccessRequestState.Approved => Text("requests.kidApprovedSnooze"),
        AccessRequestState.Declined => Text("requests.kidDeclined"),
        AccessRequestState.Expired => Text("requests.kidExpired"),
        _ => RequestSent,
    };

    public static string ChoreHoldTitle => Text("chores.holdTitle");

    /// <summary>
    /// The short form: no extra chores and, through the overload below, the default cluster.
    /// </summary>
    public static string ChoreHoldBody(string chore) => ChoreHoldBody(chore, 0, null);

    /// <summary>
    /// A null cluster falls back to Groups.OpensAllWhenOpen before the sentence is chosen.
    /// </summary>
    public static string ChoreHoldBody(string chore, int alsoDue, string? cluster = null) =>
        ChoreHoldSentence(chore, alsoDue, cluster ?? Groups.OpensAllWhenOpen);

    /// <summary>
    /// alsoDue counts chores beyond the named one; zero or less picks the sentence without a count.
    /// </summary>
    static string ChoreHoldSentence(string chore, int alsoDue, string cluster) =>
        alsoDue > 0
            ? Format("chores.holdsGroupBodyMore", ("chore", chore), ("group", SpokenGroup(cluster)), ("count", alsoDue))
            : Format("chores.holdsGroupBody", ("chore", chore), ("group", SpokenGroup(cluster)));

    public static string ChecklistHeld => Text("chores.checklist.held");

    /// <summary>
    /// As with ChoreHoldSentence, zero or a negative alsoDue picks the sentence without a count.
    /// </summary>
    public static string ChecklistHoldBody(string chore, int alsoDue) => alsoDue > 0
        ? Format("chores.checklist.bodyMore", ("chore", chore), ("count", alsoDue))
        : Format("chores.checklist.body", ("chore", chore));

    public static string ChecklistHelper => Text("chores.checklist.helper");

    public static string ChecklistLinkOutside => Text("chores.checklist.linkOutside");

    /// <summary>
    /// Takes no argument: it always names the Schoolwork group, whatever the chore holds.
    /// </summary>
    public static string ChoreOpenAre => Format("chores.openAreGroup", ("group", GroupName(Groups.Schoolwork)));

    public static string ChoreDoneButton => Text("chores.holdButton");

    public static string ChoreCheckButton => Text("chores.check");

    public static string ChoreDueBefore(string zoneName) => Format("chores.dueBefore", ("zone", zoneName));

    /// <summary>
    /// PolicyTime.Clock writes the time in the given zone, so the family's zone rather than the
    /// machine's decides the clock shown.
    /// </summary>
    public static string ChoreDue(DateTimeOffset at, string timeZoneIdentifier) =>
        Format("chores.due", ("time", PolicyTime.Clock(at, timeZoneIdentifier)));

    public static string ChoreSelfReported(DateTimeOffset at, string timeZoneIdentifier) =>
        Format("chores.selfReported", ("time", PolicyTime.Clock(at, timeZoneIdentifier)));

    public static string DoneToday => Text("chores.doneToday");

    public static string AlsoDue => Text("chores.alsoDue");

    /// <summary>
    /// Lower-cased with the invariant culture so it reads as a fragment at the head of
    /// ChoreLateReceipt's line.
    /// </summary>
    public static string ChoreExcusedLine => Text("chores.excused").ToLowerInvariant();

    public static string PhotoWaiting(DateTimeOffset at, string timeZoneIdentifier) =>
        Format("chores.photoWaiting", ("time", PolicyTime.Clock(at, timeZoneIdentifier)));

    public static string CheckingEyebrow(string zone) => Format("chores.checkingEyebrow", ("zone", zone));

    public static string CheckingTitle => Text("chores.checkingTitle");

    public static string CheckingBody => Text("chores.checkingBody");

    public static string CannotCheckEyebrow(string zone) => Format("chores.cannotCheckEyebrow", ("zone", zone));

    public static string CannotCheckTitle => Text("chores.cannotCheckTitle");

    public static string CannotCheckBody => Text("chores.cannotCheckBody");

    public static string ChoreLadderVoice(string chore) =>
        Format("chores.ladderVoice", ("chore", chore));

    /// <summary>
    /// Passes minutes as a raw int, while OverBy and ChoreReminder write theirs through Number with
    /// Vocabulary.Culture.
    /// </summary>
    public static string ChoreOverdue(int minutes) => Format("chores.minutesOverdue", ("minutes", minutes));

    /// <summary>
    /// Shows the due time unless the chore is still pending and overdue at now; then it says since
    /// when, using OverdueSince or, when that is unset, the due time.
    /// </summary>
    public static string ChoreWhen(ChoreOccurrence chore, DateTimeOffset now, string timeZoneIdentifier) =>
        chore.State != ChoreState.Pending || !chore.IsOverdue(now)
            ? ChoreDue(chore.DueAt, timeZoneIdentifier)
            : OverdueSince(chore.OverdueSince ?? chore.DueAt, now, timeZoneIdentifier);

    public static string OverBy(int minutes) => Format("mode.overBy", ("minutes", Number(minutes)));

    public static string ChoreReminder(string chore, int minutes) =>
        Format("mode.choreReminder", ("chore", chore), ("minutes", Number(minutes)));

    public static string ChoreReminderTitle => Text("chores.remindersDueTitle");

    public static string ChoreCadence => Text("mode.cadence");

    public static string ChoreHelper => Text("chores.gateHelper");

    public static string ChoreOffline => Text("chores.offlineCheck");

    /// <summary>
    /// The zone name is lower-cased so it reads mid-sentence.
    /// </summary>
    public static string ChoreStillToDo(string chore, string zoneName) =>
        Format("chores.stillToDo", ("chore", chore), ("zone", zoneName.ToLowerInvariant()));

    public static string UntilChoreHolds(string chore) =>
        Format("chores.untilHoldsGames", ("chore", chore));

    public static string ChoreFromLastNight => Text("chores.fromLastNight");

    /// <summary>
    /// Joined with a middle dot, the separator this class uses between fragments of one eyebrow,
    /// row or receipt.
    /// </summary>
    public static string FromLastNightEyebrow(string zoneName) => zoneName + " · " + ChoreFromLastNight.ToLowerInvariant();

    /// <summary>
    /// Days are counted between calendar dates in the family's zone, not as 24-hour spans: overdue
    /// at 23:50 and shown at 00:10 is one day. Two or more days names the weekday; exactly one uses
    /// the plain since line; zero or a negative difference reads as today.
    /// </summary>
    public static string OverdueSince(DateTimeOffset since, DateTimeOffset now, string timeZoneIdentifier)
    {
        var time = PolicyTime.Clock(since, timeZoneIdentifier);
        var days = (PolicyTime.Convert(now, timeZoneIdentifier).Date - PolicyTime.Convert(since, timeZoneIdentifier).Date).Days;
        return days switch
        {
            > 1 => Format("chores.overdueSinceDay", ("time", time), ("day", PolicyTime.Format(since, timeZoneIdentifier, "dddd"))),
            1 => Format("chores.overdueSince", ("time", time)),
            _ => Format("chores.overdueSinceToday", ("time", time)),
        };
    }

    /// The line on the zone card for a task that was reported done, or excused, late.
    public static string ChoreLateReceipt(ChoreOccurrence chore, DateTimeOffset now, string timeZoneIdentifier)
    {
        // Excused wins over done; a done chore with no DoneAt still reads as done, just without a
        // time. The overdue-since part is appended in every case.
        var result = chore.State == ChoreState.Excused
            ? ChoreExcusedLine
            : chore.DoneAt is { } done ? Format("chores.doneAtTime", ("time", PolicyTime.Clock(done, timeZoneIdentifier))) : Text("chores.doneWord");
        return result + " · " + OverdueSince(chore.OverdueSince ?? chore.DueAt, now, timeZoneIdentifier);
    }

    /// The confirmation for "say when you'll do it", in the family's own words.
    public static string SaidWhen(ChoreCommitment commitment) =>
        Format("sayWhen.echo", ("when", CommitmentWhen(commitment)));

    /// <summary>
    /// A fixed time wins over a zone. The three named zones reuse the screen's own option phrases;
    /// any other zone becomes "due before" its display name, and a null commitment or zone gives an
    /// empty string.
    /// </summary>
    public static string CommitmentWhen(ChoreCommitment commitment)
    {
        if (commitment?.Time is { } time) return Format("sayWhen.atTime", ("time", time));
        return commitment?.Zone switch
        {
            "school" => SayWhenOption(0),
            "afterSchool" => SayWhenOption(1),
            "afterDinner" => SayWhenOption(2),
            { } zone => ChoreDueBefore(ZoneName(zone)),
            _ => "",
        };
    }

    /// From the same phrases the screen offers.
    static string SayWhenOption(int index)
    {
        // The index follows the order of sayWhen.options, so reordering that list changes which
        // zone each phrase stands for. Only the first character is lower-cased so the phrase reads
        // mid-sentence, which needs the option to be non-empty.
        var phrase = Words.List("sayWhen.options")[index];
        return char.ToLowerInvariant(phrase[0]) + phrase[1..];
    }

    public static string ExcuseButton => Text("excuse.button");

    public static string ExcuseSent => Text("excuse.kidSent");

    /// <summary>
    /// Pending and declined asks have a line; a null ask or any other state returns null.
    /// </summary>
    public static string ExcuseStatus(ExcuseRequest? ask)
    {
        return ask?.State switch
        {
            ExcuseRequestState.Pending => ExcuseSent,
            ExcuseRequestState.Declined => ExcuseDeclined(ask.DeclineReason),
            _ => null,
        };
    }

    /// The kid is owed the parent's reason, not the same sentence for every one.
    public static string ExcuseDeclined(string? reason)
    {
        // Unknown or null reason codes fall back to the generic declined result; known ones have
        // their first letter lower-cased to sit inside the kidDeclined sentence.
        var why = ExcuseDeclineReason(reason);
        return why is null
            ? RequestResult(AccessRequestState.Declined)
            : Format("excuse.kidDeclined", ("reason", $"{char.ToLowerInvariant(why[0])}{why[1..]}"));
    }

    /// What the machine-readable reason says in words the kid sees and the parent can recognise.
    public static string? ExcuseDeclineReason(string? reason)
    {
        // Each known code maps to the phrase at the same index of excuse.declineReasons, so that
        // list must keep the order doNow, afterSchool, letsTalk.
        return reason switch
        {
            "doNow" => Words.List("excuse.declineReasons")[0],
            "afterSchool" => Words.List("excuse.declineReasons")[1],
            "letsTalk" => Words.List("excuse.declineReasons")[2],
            _ => null,
        };
    }

    public static string WarningEyebrow(string zoneName) => Format("chores.warningEyebrow", ("zone", zoneName));

    public static string MoreChores(int count) => Format("chores.moreChores", ("count", Number(count)));

    /// <summary>
    /// Exactly one chore is named by its title; anything else, an empty list included, is described
    /// through ChoresName and the plural sentence. ChoresHold below makes the same split.
    /// </summary>
    public static string ChoreLadderQuiet(IReadOnlyList<ChoreOccurrence> chores, IReadOnlyList<string> groups)
    {
        return chores.Count == 1
            ? Format("chores.ladderQuietOne", ("chore", chores[0].Title), ("groups", GroupList(groups)))
            : Format("chores.ladderQuiet", ("chores", ChoresName(chores)), ("groups", GroupList(groups)));
    }

    public static string UntilChoresHold(IReadOnlyList<ChoreOccurrence> chores, IReadOnlyList<string> groups)
    {
        return Format("chores.untilHold", ("hold", ChoresHold(chores, groups)));
    }

    static string ChoresHold(IReadOnlyList<ChoreOccurrence> chores, IReadOnlyList<string> groups) =>
        chores.Count == 1
            ? Format("chores.choreHoldsGroups", ("chore", chores[0].Title), ("groups", GroupList(groups)))
            : Format("chores.choresHoldGroups", ("chores", ChoresName(chores)), ("groups", GroupList(groups)));

    /// <summary>
    /// When every chore shares one non-empty zone, compared case-insensitively, the line names that
    /// zone in lower case; mixed zones, no chores or a single empty zone give the generic "your
    /// tasks".
    /// </summary>
    public static string ChoresName(IReadOnlyList<ChoreOccurrence> chores)
    {
        var zones = chores.Select(chore => chore.Zone).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return zones is [{ Length: > 0 } zone]
            ? Format("chores.yourZoneTasks", ("zone", ZoneName(zone).ToLowerInvariant()))
            : Text("chores.yourTasks");
    }

    /// <summary>
    /// Names are de-duplicated after translation, so clusters that resolve to the same display
    /// name, such as two retired groups both answering as "other", are listed once. An empty list
    /// reads as the spoken name of "play".
    /// </summary>
    public static string GroupList(IReadOnlyList<string> groups)
    {
        var names = groups.Select(GroupName).Distinct(StringComparer.Ordinal).ToArray();
        return names.Length == 0 ? SpokenGroup("play") : Listed(names);
    }

    /// Leads with the task and the verdict, because that is what the kid came for. The note is
    /// elaboration under it, and is never required for the line to make sense.
    public static string ChoreReopened(string chore, string? note) =>
        string.IsNullOrWhiteSpace(note)
            ? Format("chores.reopenedNoNote", ("chore", chore))
            : Format("chores.reopened", ("chore", chore), ("reason", note.Trim()));

    public static string BountyBoard => Text("bounties.title");

    public static string UpdateNow => Text("updates.updateNow");

    public static string CheckForUpdates => Text("updates.check");

    public static string CheckingForUpdates => Text("updates.checking");

    public static string InstallingUpdate => Text("updates.installing");

    /// The Windows row in Settings: "Check for updates" until a notice is on offer or on its way.
    public static (string Title, bool Actionable, bool Persistent) UpdateRow(WindowsUpdateNotice? notice, WindowsUpdateCheck? check, DateTimeOffset now)
    {
        // Ready-for-install gives the actionable Update now row, the only case marked persistent;
        // installing gives a passive row. Otherwise the row depends on whether a check is running.
        if (notice?.Phase == WindowsUpdatePhase.ReadyForInstall) return (UpdateNow, true, true);
        if (notice?.Phase == WindowsUpdatePhase.Installing) return (InstallingUpdate, false, false);
        return check?.Checking == true
            ? (CheckingForUpdates, false, false)
            : (CheckForUpdates, true, false);
    }

    public static string YourBank => Text("bounties.kid.yourBank");

    public static string BankTitle(string kid) => Format("bank.title", ("kid", kid));

    /// <summary>
    /// Minutes are passed raw, and the time is written in the given zone.
    /// </summary>
    public static string BountyDueSoon(string bounty, DateTimeOffset dueAt, string timeZoneIdentifier, int minutes) =>
        Format("bounties.kid.dueSoon", ("bounty", bounty), ("time", PolicyTime.Clock(dueAt, timeZoneIdentifier)), ("minutes", minutes));

    /// <summary>
    /// A blank or whitespace note picks the sentence without a reason; otherwise the note is
    /// trimmed.
    /// </summary>
    public static string BountyReturned(string? note) => string.IsNullOrWhiteSpace(note)
        ? Text("bounties.kid.returnedNoNote")
        : Format("bounties.kid.returned", ("reason", note.Trim()));

    public static string ReopenCountdown(DateTimeOffset holdsAt, string timeZoneIdentifier) =>
        Format("chores.reopenCountdown", ("time", PolicyTime.Clock(holdsAt, timeZoneIdentifier)));

    public static string ExamplePhotoLabel => Text("examplePhoto.label");

    public static string ExamplePhotoKidTitle => Text("examplePhoto.kidTitle");

    public static string ExamplePhotoShownBecause(string chore, int minutes) =>
        Format("examplePhoto.shownBecause", ("chore", chore), ("minutes", minutes));

    public static string ExamplePhotoPlaceholder(string chore) =>
        Format("examplePhoto.yourPhoto", ("chore", chore));

    public static string ExamplePhotoInChecklist => Text("examplePhoto.viewInChecklist");

    /// <summary>
    /// A blank device name falls back to asking a parent to check rather than naming a device.
    /// </summary>
    public static string NoCamera(string device) =>
        !string.IsNullOrWhiteSpace(device)
            ? Format("photo.noCamera", ("device", device))
            : AskParentToCheck;

    public static string AskParentToCheck => Text("photo.askParent");

    /// The device's own name with the kid's name stripped off either end of it, so a child reading
    /// a list of their own devices is not shown their own name on each of them. A device with no
    /// name left reads as its kind.
    public static string OwnDeviceName(PhotoDevice device, string? kidName)
    {
        // Trimmed first so the anchored patterns below see the name's real ends.
        var name = device.Name.Trim();
        if (!string.IsNullOrWhiteSpace(kidName))
        {
            // Escaped so dots, brackets or other regex characters in the kid's name match
            // literally.
            var kid = Regex.Escape(kidName.Trim());
            // Strips the name from the start with an optional possessive (apostrophe-s,
            // s-apostrophe or a bare apostrophe, straight or curly) and any separators after it.
            // The lookahead stops partial words: with kid name "Kid", "Kid's laptop" becomes
            // "laptop" while "Kidsafe tablet" is left alone.
            name = Regex.Replace(name, "^" + kid + @"(?:['’]s|s['’]|['’])?(?=\W|$)[\s\-–·:]*", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Strips the name from the end, allowing leading separators or an opening bracket, an
            // optional 's and a closing bracket: "Laptop (Kid)" and "Laptop - Kid's" both become
            // "Laptop". The lookbehind makes the name match only as a whole trailing word.
            name = Regex.Replace(name, @"[\s\-–·:(]*(?<=^|\W)" + kid + @"(?:['’]s)?\)?$", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            name = name.Trim();
        }
        // When nothing is left, ipados and ios devices read as their device word and every other
        // kind as the generic phone wording.
        return name.Length > 0
            ? name
            : device.Kind is "ipados" or "ios" ? Text("updates.needed.deviceWords." + device.Kind) : Text("photo.deviceFallbackPhone");
    }

    public static string PhotoTag => Text("photo.tag");

    public static string PhotoSent(DateTimeOffset at, string timeZoneIdentifier) =>
        Format("photo.sent", ("time", PolicyTime.Clock(at, timeZoneIdentifier)));

    public static string PhotoReceived(string chore, string device) =>
        Format("photo.received", ("chore", chore), ("device", device));

    // ──────────────────────────────────────────────────────────────────
    // "Reminders only"
    // ──────────────────────────────────────────────────────────────────

    public static string RemindersOnlyMode => Text("mode.reminders");

    public static string RemindersOnlyKidLine => Text("mode.kidLine");

    public static string RemindersOnlyStatus => Text("mode.statusLine");

    public static string BudgetUp(string group, string zone) =>
        Format("mode.budgetUp", ("group", group), ("zone", zone));

    public static string NothingCloses => Text("mode.nothingCloses");

    public static string Stuck => Text("safety.stuck");

    public static string SafetyReleaseTitle => Text("safety.release");

    public static string SafetyReleaseBody => Text("safety.releaseBody");

    public static string SafetyReleaseEndedByParent => Text("safety.kidLockedAgain");

    public static string SafetyReleaseUnavailable => Text("safety.releaseOff");

    public static string SafetyReleaseHelper => Text("safety.releaseHelper");

    /// <summary>
    /// Zero or a negative count reads as used up.
    /// </summary>
    public static string SafetyReleaseButton(int left) => left <= 0
        ? Text("safety.releaseUsed")
        : Format("safety.releaseButton", ("left", left));

    /// <summary>
    /// pending chooses a different sentence for the same return time.
    /// </summary>
    public static string SafetyReleaseReceipt(DateTimeOffset until, string timeZoneIdentifier, bool pending = false) =>
        Format(pending ? "safety.releaseReceiptPending" : "safety.releaseReceipt", ("time", PolicyTime.Clock(until, timeZoneIdentifier)));

    /// <summary>
    /// Goes through LocalClock rather than PolicyTime.Clock, so a null zone falls back to the
    /// machine's local time.
    /// </summary>
    public static string Restarted(DateTimeOffset at, string timeZoneIdentifier) =>
        Format("safety.restarted", ("time", LocalClock(at, timeZoneIdentifier)));

    public static string FailedOpen => Text("safety.failedOpen");

    public static string FailedOpenCrashLoop => Text("safety.failedOpenCrashLoop");

    /// <summary>
    /// reasons is a comma-separated list; entries are trimmed and empty ones dropped, and only an
    /// exact, case-sensitive "crashLoop" picks the crash-loop line. Example: "network, crashLoop"
    /// matches, "CrashLoop" does not. Null reads as no reasons.
    /// </summary>
    public static string FailedOpenBecause(string? reasons) =>
        (reasons ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains("crashLoop")
            ? FailedOpenCrashLoop
            : FailedOpen;

    public static string ScreenTimeOffLine => Text("screenTime.parentOffLine");

    public static string PcControl => Text("screenTime.pcControl");

    public static string PcControlHint => Text("screenTime.pcControlHint");

    public static string PcTurnOnNow => Text("screenTime.pcTurnOnNow");

    public static string PcReceiptOff => Text("screenTime.pcReceiptOff");

    public static string PcReceiptOn => Text("screenTime.pcReceiptOn");

    public static string PcWarning => Text("screenTime.pcWarning");

    public static string NotCounting => Text("screenTime.notCounting");

    /// <summary>
    /// Built from the screen-time off word and the shared counting word joined by a middle dot, not
    /// from one path.
    /// </summary>
    public static string PasswordOffEyebrow => Text("screenTime.off") + " · " + CountingWord;

    public static string PasswordOffNoTime => Text("screenTime.lineOffPasswordNoTime");

    /// <summary>
    /// Precondition: ReturnAt must hold a value, since .Value on a null throws
    /// InvalidOperationException.
    /// </summary>
    public static string PcBandTitle(PasswordScreenTimeOff off, string timeZoneIdentifier) =>
        Format("screenTime.pcBandTitle", ("time", LocalClock(off.ReturnAt!.Value, timeZoneIdentifier)));

    /// <summary>
    /// Both WarningStart and ReturnAt must hold values here, for the same reason.
    /// </summary>
    public static string PcBandBody(PasswordScreenTimeOff off, string timeZoneIdentifier) =>
        Format("screenTime.pcBandBody",
            ("time", LocalClock(off.OffAt, timeZoneIdentifier)),
            ("warningTime", LocalClock(off.WarningStart!.Value, timeZoneIdentifier)),
            ("returnTime", LocalClock(off.ReturnAt!.Value, timeZoneIdentifier)));

    public static string PcUntil(PasswordScreenTimeOff off, string timeZoneIdentifier) =>
        Format("screenTime.pcUntil",
            ("time", LocalClock(off.ReturnAt!.Value, timeZoneIdentifier)),
            ("warningTime", LocalClock(off.WarningStart!.Value, timeZoneIdentifier)));

    public static string PcBudgetsWait(PasswordScreenTimeOff off, string timeZoneIdentifier) =>
        Format("screenTime.pcBudgetsWait", ("time", LocalClock(off.ReturnAt!.Value, timeZoneIdentifier)));

    /// <summary>
    /// Without a return time the no-time line is used. With one, the countdown is a duration while
    /// the time is still ahead and the "now" wording once it has passed; WarningStart must then
    /// also be set.
    /// </summary>
    public static string PasswordOffStatusLine(PasswordScreenTimeOff? off, DateTimeOffset now, string timeZoneIdentifier) =>
        off?.ReturnAt is { } returnAt
            ? Format("screenTime.pcStatusLine",
                ("time", LocalClock(returnAt, timeZoneIdentifier)),
                ("countdown", returnAt > now ? Format("copy.countdownAhead", ("duration", Duration(returnAt - now))) : Text("copy.countdownNow")),
                ("warningTime", LocalClock(off.WarningStart!.Value, timeZoneIdentifier)))
            : PasswordOffNoTime;

    public static string WebsiteCodePrompt => Text("family.signIn.windows.codePrompt");

    public static string UseWebsiteCode => Text("family.signIn.windows.useCode");

    public static string NoWebsiteCode => Text("family.signIn.windows.noCode");

    public static string WebsiteCodeRefused => Text("family.signIn.windows.codeRefused");

    // Parent-sign-in windows: how long a parent has been at this device, and when its code
    // changes.

    public static string ParentSignInEyebrow(DateTimeOffset since, string timeZoneIdentifier) =>
        Format("family.signIn.kidCode.eyebrow", ("time", LocalClock(since, timeZoneIdentifier)));

    /// <summary>
    /// A change time already passed counts as zero rather than a negative span, so Duration gives
    /// its under-a-minute line.
    /// </summary>
    public static string ParentSignInNextCode(DateTimeOffset changesAt, DateTimeOffset now, string timeZoneIdentifier) =>
        Format("family.signIn.kidCode.nextCode",
            ("countdown", Duration(changesAt > now ? changesAt - now : TimeSpan.Zero)),
            ("time", LocalClock(changesAt, timeZoneIdentifier)));

    /// <summary>
    /// With no zone, the machine's local time is written as 24-hour HH:mm in the copy culture; with
    /// a zone, PolicyTime.Clock decides the format.
    /// </summary>
    static string LocalClock(DateTimeOffset at, string? timeZoneIdentifier) =>
        timeZoneIdentifier is null
            ? at.ToLocalTime().ToString("HH:mm", Vocabulary.Culture)
            : PolicyTime.Clock(at, timeZoneIdentifier);

    public static string ScreenTimeOff => Text("screenTime.parentOffBody");

    public static string ProtectionResumed => Text("safety.protectionResumed");

    // ──────────────────────────────────────────────────────────────────
    // The kid's message about their own gate
    // ──────────────────────────────────────────────────────────────────

    public static string NoteButton => Text("kidNote.button");
    public static IReadOnlyList<string> NoteChips => Words.List("kidNote.chips");
    public static string NoteHelper => Text("kidNote.helper");
    public static string NoteSent => Text("kidNote.sent");
    public static string NoteOffline => Text("kidNote.offline");

    public static string FeedbackButton => Text("feedback.button");

    public static string FeedbackAttaches => Text("feedback.attaches");

    public static string FeedbackIncludeLog => Text("feedback.log.include");
    public static string FeedbackIncludeLogDetail => Text("feedback.log.includeDetail");
    public static string LogShow => Text("feedback.log.show");
    public static string LogTitle => Text("feedback.log.title");
    public static string LogAbout => Text("feedback.log.about");
    public static string LogErrorsOnly => Text("feedback.log.errorsOnly");
    public static string LogCopy => Text("feedback.log.copy");
    public static string LogSave => Text("feedback.log.save");
    public static string LogCopied => Text("feedback.log.copied");
    public static string LogSaved => Text("feedback.log.saved");
    public static string LogEmpty => Text("feedback.log.empty");

    /// <summary>
    /// Under a minute, negative spans included, gives the under-a-minute line; under an hour, whole
    /// minutes truncated; otherwise whole hours plus leftover minutes. Example: 45.9 minutes reads
    /// as 45, and 1 h 59 min 50 s as 1 hour 59 minutes.
    /// </summary>
    public static string Duration(TimeSpan value)
    {
        if (value < TimeSpan.FromMinutes(1)) return Text("copy.durationUnderMinute");
        if (value < TimeSpan.FromHours(1)) return Format("copy.durationMinutes", ("minutes", (int)value.TotalMinutes));
        return Format("copy.durationHours", ("hours", (int)value.TotalHours), ("minutes", value.Minutes));
    }

    /// The time today, tomorrow's time, or a day and a time, whichever is true.
    public static string OpeningClock(DateTimeOffset opensAt, DateTimeOffset now, string timeZoneIdentifier)
    {
        // Compares calendar dates in the family's zone, so 00:30 tomorrow reads as tomorrow even
        // when it is an hour away. A difference of two or more days, or a negative one, uses the
        // day-and-date form.
        var openDate = PolicyTime.Convert(opensAt, timeZoneIdentifier).Date;
        var today = PolicyTime.Convert(now, timeZoneIdentifier).Date;
        return (openDate - today).Days switch
        {
            0 => PolicyTime.Clock(opensAt, timeZoneIdentifier),
            1 => Format("copy.clockTomorrow", ("time", PolicyTime.Clock(opensAt, timeZoneIdentifier))),
            _ => Format("copy.dayAtTime", ("day", PolicyTime.Format(opensAt, timeZoneIdentifier, "ddd d MMM")), ("time", PolicyTime.Clock(opensAt, timeZoneIdentifier))),
        };
    }

    /// Opening in both senses of the word, duration and clock.
    public static string OpensIn(DateTimeOffset opensAt, DateTimeOffset now, string timeZoneIdentifier) =>
        Format("copy.opensIn", ("duration", Duration(opensAt - now))) + " · " + OpeningClock(opensAt, now, timeZoneIdentifier);

    public static string SnoozeNotHere(string zone) =>
        Format("snooze.explainNotHere", ("zone", zone));

    public static string LeftFor(string cluster) => Format("copy.leftFor", ("what", SpokenGroup(cluster)));

    public static string LeftInZone(string zoneName, string? warningClock)
    {
        return warningClock is null
            ? Format("copy.leftInZone", ("zone", zoneName))
            : Format("copy.leftIn", ("zone", zoneName), ("warningTime", warningClock));
    }

    /// <summary>
    /// The zone name is lower-cased; a warning clock picks the longer sentence that also names it.
    /// </summary>
    public static string NextChange(string zoneName, string clock, string? warningClock = null) => warningClock is null
        ? Format("copy.nextZoneAt", ("zone", zoneName.ToLowerInvariant()), ("time", clock))
        : Format("copy.nextChange", ("zone", zoneName.ToLowerInvariant()), ("time", clock), ("warningTime", warningClock));

    public static string NoFurtherChange => Text("copy.noFurtherChange");

    /// <summary>
    /// Zero and one have their own wording; every other count, negative ones included, goes through
    /// the numbered line.
    /// </summary>
    public static string SnoozesLeft(int left) => left switch
    {
        0 => Text("snooze.reasonNoneLeft"),
        1 => Text("snooze.leftLineOne"),
        _ => Format("snooze.leftLine", ("left", left))
    };

    public static string SnoozesLeftShort(int left) => Format("snooze.leftShort", ("left", left));

    /// <summary>
    /// Always-shut clusters are dropped before counting, so a list holding only those reads as
    /// essentials only. The count is passed alongside the listed names.
    /// </summary>
    public static string OpenGroups(IEnumerable<string> clusters)
    {
        var names = clusters.Where(cluster => !AppGroups.IsAlwaysShut(cluster)).Select(GroupName).ToArray();
        return names.Length == 0 ? Text("copy.onlyEssentialsOpen") : Format("copy.groupsOpen", ("groups", Listed(names)), ("count", names.Length));
    }

    public static string Updated(string elapsed) => Format("freshness.updated", ("elapsed", elapsed));
    public static string PlanStale(string elapsed) => Format("freshness.stale", ("elapsed", elapsed));

    public static string ProtectionOn => Text("safety.protectionOn");

    /// One line per surface, never two signals for the same fact.
    public static string StatusLine(
        DateTimeOffset? lastSyncedAt,
        DateTimeOffset now,
        ProtectionMode mode,
        bool remindersOnly = false,
        string? failedOpenReason = null,
        PasswordScreenTimeOff? passwordOff = null,
        string? timeZoneIdentifier = null) =>
        mode switch
        {
            ProtectionMode.TestingDisabled => PasswordOffStatusLine(passwordOff, now, timeZoneIdentifier),
            ProtectionMode.ScreenTimeOff => ScreenTimeOffLine,
            ProtectionMode.FailedOpen => FailedOpenBecause(failedOpenReason),
            _ when Freshness.IsStale(lastSyncedAt, now) => PlanStale(Freshness.Elapsed(lastSyncedAt, now)),
            _ => remindersOnly ? "" : ProtectionOn,
        };

    public static string ProtectionOff => Text("safety.protectionOff");

    public static string ParentTold => Text("safety.parentTold");

    public static string RestartTempo => Text("copy.pc.restart");

    public static string SettingsAndTroubleshooting => Text("copy.kidPages.settings");

    public static string GettingStarted => Text("copy.pc.gettingStarted");

    public static string OpenChecklist => Text("copy.kidPages.chores");

    public static string YourPlanOnline => Text("copy.pc.planOnline");

    public static string DueNowHeading => Text("chores.dueNowHeading");

    public static string LaterToday => Text("chores.laterToday");

    public static string NothingDueNow => Text("chores.nothingDueNow");

    public static string SnoozesDontApplyToChores => Text("snooze.notForChores");

    public static string HideForHalfHour => Text("copy.hideFor30");
    public static string HideTimer => Text("copy.hideTimer");

    public static string TestingNote => Text("copy.testingNote");

    public static string TestingHeading => Text("copy.pc.testing");

    public static string BorderHeading => Text("copy.pc.border");
    public static string BorderHelp => Text("copy.pc.borderHelp");
    public static string SeeingHeading => Text("copy.pc.seeing");
    public static string SettingsTabLook => Text("copy.pc.tabLook");
    public static string SettingsTabSound => Text("copy.pc.tabSound");
    public static string SettingsTabTroubleshooting => Text("copy.pc.tabTroubleshooting");

    // What to do when the border cannot appear, and the count after the overlay list.
    public static string OverlayProblems => Text("copy.pc.overlayProblems");

    public static string OverlayProblemsLink => Text("copy.pc.overlayProblemsLink");

    public static string SeeingMore(int count) => Format("copy.pc.seeingMore", ("count", count));

    public static string FeedbackSavedOffline => Text("feedback.savedOffline");

    public static string ShowDesktopTimer => Text("copy.pc.showDesktopTimer");

    public static string Close => Text("copy.pc.close");

    public static string Accessibility => Text("copy.pc.accessibility");

    public static string SwitchApp => Text("copy.pc.switchApp");

    public static string OpenTempo => Text("copy.pc.openApp");

    public static string TrayName => Text("copy.pc.trayName");

    public static string UpdateReadyTitle => Text("updates.trayReadyTitle");

    public static string OpenNow => Text("copy.sectionOpenNow");

    /// Surface words, for the places that already write a state on its own.
    public static string CountingWord => Text("states.counting.word");
    public static string OpenWord => Text("states.open.word");

    /// <summary>
    /// Zero or fewer available bounties shows the plain board title.
    /// </summary>
    public static string BountyBoardRow(int available) =>
        available > 0
            ? Format("bounties.kid.homeLine", ("count", available))
            : BountyBoard;

    public static string Shopping => Text("shopping.title");

    public static string ShoppingRow(int toBuy) =>
        toBuy > 0
            ? Shopping + " · " + Format("shopping.toBuy", ("count", toBuy))
            : Shopping;

    /// <summary>
    /// More than one chore uses the listed sentence; otherwise the single chore is named, and an
    /// empty list fills the slot with an empty string.
    /// </summary>
    public static string HeldUntil(IReadOnlyList<string> chores) =>
        chores.Count > 1
            ? Format("chores.heldUntilMany", ("chores", Listed(chores)))
            : Format("chores.heldUntilOne", ("chore", chores.FirstOrDefault() ?? ""));

    /// <summary>
    /// Same split as HeldUntil, with the clock added to both sentences.
    /// </summary>
    public static string HoldsAt(IReadOnlyList<string> chores, string clock) =>
        chores.Count > 1
            ? Format("chores.holdsAtMany", ("chores", Listed(chores)), ("time", clock))
            : Format("chores.holdsAt", ("chore", chores.FirstOrDefault() ?? ""), ("time", clock));

    public static string HoldsAtShort(string clock) => Format("chores.holdsAtShort", ("time", clock));

    public static string HeldEyebrow(string zone) => Format("chores.heldEyebrow", ("zone", zone));

    public static string DoneThenReopened(string done, string reopened) =>
        Format("chores.doneThenReopened", ("done", done), ("time", reopened));

    public static string ReopenedAt(string clock) => Format("chores.reopenedAt", ("time", clock));

    public static string ExcusedReceipt(string chore) =>
        Format("excuse.kidExcused", ("chore", chore));

    public static string SayWhenButton => Text("sayWhen.button");

    public static string ChangeSaidWhen => Text("copy.pc.change");

    /// <summary>
    /// Reads the same path as ChoreCadence.
    /// </summary>
    public static string ReminderCadence => Text("mode.cadence");

    public static string LeftInZoneBefore(string zoneName, string nextZone, string clock) =>
        Format("copy.leftInZoneBefore", ("zone", zoneName), ("nextZone", nextZone), ("time", clock));

    public static string LeftForAt(string cluster, string clock) => LeftFor(cluster) + " · " + clock;

    public static string ZoneNext(string zoneName) => Format("copy.zoneNext", ("zone", zoneName));

    public static string ClosedEyebrow(string zoneName) => Format("copy.zoneClosed", ("zone", zoneName));

    public static string ZoneOpenEyebrow(string zoneName) => zoneName + " · " + OpenWord;

    public static string ZoneCountingEyebrow(string zoneName) => zoneName + " · " + CountingWord;

    public static string ClosedUntil(string clock) => Format("copy.closedUntil", ("time", clock));

    public static string OpensInShort(TimeSpan duration) => Format("copy.opensIn", ("duration", Duration(duration)));

    /// The parent's reason, surfaced the same way everywhere.
    public static string FromParent(string note) => Format("copy.fromParent", ("note", note.Trim()));

    public static string BountyTrayLine(int minutes, string clock) =>
        Format("copy.bountyTrayLine", ("minutes", minutes), ("time", clock));

    public static string VersionLine(string version, string build) =>
        Format("updates.version", ("version", version), ("build", build));

    /// <summary>
    /// A scheduled retry shows the notice's own message when it has one. Every other phase counts
    /// down to InstallAt, clamped at zero once that has passed.
    /// </summary>
    public static string UpdateBanner(WindowsUpdateNotice update, DateTimeOffset now) => update.Phase switch
    {
        WindowsUpdatePhase.Installing => InstallingUpdate,
        WindowsUpdatePhase.RetryScheduled => update.Message ?? Text("updates.failedRetry"),
        _ => Format("updates.ready", ("build", update.BuildId),
            ("duration", Duration(update.InstallAt - now < TimeSpan.Zero ? TimeSpan.Zero : update.InstallAt - now))),
    };

    // ──────────────────────────────────────────────────────────────────
    // When the device is too old for the enforcement the family turned on
    // ──────────────────────────────────────────────────────────────────

    public static string NeededEyebrow(ClientUpdate update) =>
        Format("updates.needed.pcEyebrow", ("build", update.Build), ("minimum", update.Minimum));

    public static string NeededTitle => Text("updates.needed.title");

    public static string NeededBody => Text("updates.needed.pcBody");

    public static string NeededHow => Text("updates.needed.pcHow");

    public static string NeededLockTitle => Text("updates.needed.lockTitle");

    public static string NeededLockBody(ClientUpdate update, WindowsUpdateNotice? notice, DateTimeOffset now)
    {
        var body = Format("updates.needed.lockBody",
            ("device", Text("updates.needed.deviceWords.windows")), ("build", update.Build), ("minimum", update.Minimum));
        var updater = NeededUpdater(notice, now);
        // Before the closing line rather than after it.
        var split = body.LastIndexOf(". ", StringComparison.Ordinal);
        // Inserts the updater sentence after the body's last ". ", before its final sentence: "A.
        // B. C." becomes "A. B. " + updater + " C.". A body with no ". " gets the updater appended
        // after a space.
        return split < 0 ? body + " " + updater : body[..(split + 2)] + updater + " " + body[(split + 2)..];
    }

    /// <summary>
    /// Ready and installing notices reuse the ordinary banner. A scheduled retry gives the
    /// machine-local time (LocalClock with a null zone) and a countdown rounded up to whole
    /// minutes; no notice or another phase reads as still looking.
    /// </summary>
    public static string NeededUpdater(WindowsUpdateNotice? notice, DateTimeOffset now) => notice?.Phase switch
    {
        WindowsUpdatePhase.ReadyForInstall or WindowsUpdatePhase.Installing => UpdateBanner(notice, now),
        WindowsUpdatePhase.RetryScheduled => Format("updates.needed.pcFailed", ("time", LocalClock(notice.InstallAt, null)),
            ("duration", Duration(UntilRounded(notice.InstallAt, now)))),
        _ => Text("updates.needed.pcLooking"),
    };

    /// What the tray knows about an update.
    public static string NeededTrayState(WindowsUpdateNotice? notice, DateTimeOffset now) => notice?.Phase switch
    {
        WindowsUpdatePhase.ReadyForInstall => Format("updates.needed.trayReady", ("build", notice.BuildId), ("duration", Duration(UntilRounded(notice.InstallAt, now)))),
        WindowsUpdatePhase.Installing => InstallingUpdate,
        WindowsUpdatePhase.RetryScheduled => Format("updates.needed.trayState", ("duration", Duration(UntilRounded(notice.InstallAt, now)))),
        _ => Text("updates.needed.pcLooking"),
    };

    /// What a recommended shortfall adds to the ordinary tray lines. Never while an update is on offer.
    public static string RecommendedSuffix(ClientUpdate? update, WindowsUpdateNotice? notice) =>
        update?.State == ClientUpdateState.Behind && notice is null
            ? " · " + Format("updates.recommendedSuffix", ("recommended", update.Recommended!))
            : "";

    /// Never earlier than it is. A deadline that has passed reads as zero.
    static TimeSpan UntilRounded(DateTimeOffset at, DateTimeOffset now)
    {
        if (at <= now) return TimeSpan.Zero;
        // Rounded up so a countdown never shows less than is left: 4 min 10 s becomes 5 minutes.
        return TimeSpan.FromMinutes(Math.Ceiling((at - now).TotalMinutes));
    }

    // ──────────────────────────────────────────────────────────────────
    // The parent ask window.
    // ──────────────────────────────────────────────────────────────────

    public static string NotifyTitle => Text("requests.notify.title");

    public static string NotifyAskFor => Text("requests.notify.askFor");

    public static string NotifyBecause => Text("requests.notify.because");

    public static string NotifyNoteHint => Text("requests.notify.notePlaceholder");

    public static string ClassifyApp => Text("requests.notify.classify.title");

    public static string ClassifyHint => Text("requests.notify.classify.kidHelp");

    public static string NotifyNextWhileOpen => Text("requests.notify.nextTimeCounting");

    public static string NotifyNextFromGate => Text("requests.notify.nextAppClosed");

    public static string NotifyExpiry => Text("requests.notify.nextExpiry");

    public static string NotifySend => Text("requests.notify.send");

    public static string NotifyCancel => Text("requests.notify.cancel");

    public static IReadOnlyList<string> MoreTimeChoices => Words.List("requests.moreTime.choices");

    public static string InGroup(string cluster) =>
        Format("requests.notify.appInGroup", ("group", GroupName(cluster)));

    public static string NotifyWhatIsItFor => Text("requests.notify.whatIsItFor");

    public static string NotifyNightNoteTitle => Text("requests.notify.nightNoteTitle");

    public static string NotifyNightQuiet => Text("requests.notify.nightQuiet");

    public static string NotifyNightNothingOpens => Text("requests.notify.nightNothingOpens");

    public static string NotifySent => Text("requests.notify.sent");

    /// <summary>
    /// Both zone and until must be present for the "until" sentence; either one missing gives the
    /// plain for-now sentence.
    /// </summary>
    public static string InGroupForNow(string cluster, string? zone, string? until) =>
        zone is not null && until is not null
            ? Format("requests.notify.appInGroupForNowUntil", ("group", GroupName(cluster)), ("zone", zone), ("time", until))
            : Format("requests.notify.appInGroupForNow", ("group", GroupName(cluster)));

    public static string AppOnDevice(string device) =>
        Format("requests.notify.appOnDevice", ("device", device));

    /// <summary>
    /// The path suffix comes from NotifyParentAsk.ReasonKey, so each key it returns needs an entry
    /// under requests.notify.reasons.
    /// </summary>
    public static string ReasonWords(NotifyReason reason) =>
        Text("requests.notify.reasons." + NotifyParentAsk.ReasonKey(reason));

    public static IReadOnlyList<string> ClassifyGroups => Groups.Classifiable;

    /// <summary>
    /// Builds left to right, applying the comma pattern for each middle item and the "and" pattern
    /// for the last. Example: [A, B, C] gives listAnd(listComma(A, B), C); [A] is returned as is;
    /// an empty list gives "". The separators come from the copy file.
    /// </summary>
    static string Listed(IReadOnlyList<string> names)
    {
        if (names.Count == 0) return "";
        var list = names[0];
        for (var i = 1; i < names.Count - 1; i++)
            list = Format("copy.listComma", ("list", list), ("item", names[i]));
        return names.Count == 1 ? list : Format("copy.listAnd", ("list", list), ("last", names[^1]));
    }

    /// <summary>
    /// Formats with Vocabulary.Culture rather than the thread's current culture.
    /// </summary>
    static string Number(int value) => value.ToString(Vocabulary.Culture);

    public static string WaitingForRules => Text("ladder.gate.waitingForRules");

    public static string WebsiteBlockedTitle => Text("ladder.gate.websiteTitle");

    public static string WebsiteBlockedBody => Text("ladder.gate.websiteBody");

    public static string ATask => Text("chores.aTask");

    public static string TasksToCheckOff => Text("chores.toCheckOff");

    public static string TaskPhoto => Text("chores.taskPhoto");

    public static string SavingTask => Text("chores.saving");

    public static string TaskCheckedOff => Text("chores.checkedOff");

    public static string ChooseOpenApp => Text("ladder.gate.chooseApp");

    public static string AllowedOpenApps => Text("ladder.gate.allowedApps");

    public static string DeveloperTesting => Text("copy.pc.developerTesting");

    public static string OpenSelectedApp => Text("ladder.gate.openSelected");

    public static string NoOtherOpenApps => Text("ladder.gate.noOtherApps");

    public static string CannotCheckOpenApps => Text("ladder.gate.cannotCheckApps");

    public static string NoAllowedApps => Text("ladder.gate.noAllowedApps");

    public static string AppNoLongerOpen => Text("ladder.gate.appGone");

    public static string AppNoLongerAllowed => Text("ladder.gate.appNotAllowed");

    public static string AppGoneChooseAnother => Text("ladder.gate.appGoneChoose");

    public static string CannotSwitchApp => Text("ladder.gate.cannotSwitch");

    public static string CannotOpenPage => Text("ladder.gate.cannotOpenPage");

    public static string CannotSignInChecklist => Text("ladder.gate.cannotSignIn");

    public static string CannotRefreshRules => Text("ladder.gate.cannotRefresh");

    public static string CannotOpenFeedback => Text("ladder.gate.cannotOpenFeedback");

    public static string CannotOpenTool(string error) => Format("ladder.gate.cannotOpenTool", ("error", error));

    public static string StartNarrator => Text("ladder.gate.narrator");

    public static string OpenMagnifier => Text("ladder.gate.magnifier");

    public static string OnScreenKeyboard => Text("ladder.gate.keyboard");

    public static string GatePosture(string zone, string cluster, string posture, string? opensAt) =>
        opensAt is null
            ? Format("ladder.gate.posture", ("zone", zone), ("group", GroupName(cluster)), ("posture", posture))
            : Format("ladder.gate.postureOpens", ("zone", zone), ("group", GroupName(cluster)), ("posture", posture), ("time", opensAt));

    /// <summary>
    /// Groups are joined with a plain ", " here, not through Listed. A null overdue gives the
    /// due-time sentence; otherwise the last-night sentence carries the overdue text.
    /// </summary>
    public static string GateChoreWhy(string zone, string chore, string? overdue, string? dueAt, IEnumerable<string> holds)
    {
        var groups = string.Join(", ", holds.Select(GroupName));
        return overdue is null
            ? Format("chores.gateWhyDue", ("zone", zone), ("chore", chore), ("time", dueAt), ("groups", groups))
            : Format("chores.gateWhyLastNight", ("zone", zone), ("chore", chore), ("overdue", overdue), ("groups", groups));
    }

    /// <summary>
    /// Pausing wins over ending; when neither is set the prefix is the locking one.
    /// </summary>
    public static string PillPrefix(bool pausing, bool ending) =>
        Text(pausing ? "ladder.pill.pausing" : ending ? "ladder.pill.ending" : "ladder.pill.locking");

    public static string CountdownTitle => Text("ladder.pill.title");

    public static string PillDisable => Text("ladder.pill.disable");

    public static string PillHide => Text("ladder.pill.hide");

    public static string PillLock => Text("ladder.pill.lock");

    public static string PillSaveFailed => Text("ladder.pill.saveFailed");

    public static string WarningAudioFailed => Text("ladder.audioFailed");

    public static string PauseVoice => Text("ladder.tile.pauseVoice");

    public static string ReturnVoice(int minutes) => Format("screenTime.returnVoice", ("count", minutes));

    public static string TileHoldsAt(IReadOnlyList<string> groups, string clock) =>
        Format("chores.tileHoldsAt", ("groups", GroupList(groups)), ("time", clock));

    public static string TileRemindersChange(string clock) => Format("ladder.tile.remindersChange", ("time", clock));

    public static string TilePostureCloses(string zone, string cluster, string posture, string clock) =>
        Format("ladder.tile.postureCloses", ("zone", zone), ("group", GroupName(cluster)), ("posture", posture), ("time", clock));

    public static string TaskReminder => Text("chores.taskReminder");

    public static string ReminderHoldsNothing => Text("chores.reminderHoldsNothing");

    public static string TileChoreWhy(string chore, string when, IEnumerable<string> holds) =>
        Format("chores.tileWhy", ("chore", chore), ("when", when), ("groups", string.Join(", ", holds.Select(GroupName))));

    /// Set once where a screen's words are chosen.
    public static void UseGroupVariant(Func<string?> source) => _groupVariant = source;

    /// One group's wording, from the variant when it has one and the default when it does not.
    /// Retired built-ins answer from "other".
    public static string? GroupText(string group, string field, string? variant)
    {
        // Retired groups answer with the "other" wording. "other" is matched first, so it is never
        // passed to IsRetired.
        var name = group == "other" || !Groups.IsRetired(group) ? group : "other";
        // The variant field is tried first, then the group's own field; an empty or null variant
        // goes straight to the default. Example: variant "teen" for "name" tries
        // groups.games.variants.teen.name, then groups.games.name. Null comes back when neither
        // exists.
        if (variant is { Length: > 0 } && Has($"groups.{name}.variants.{variant}.{field}"))
            return Text($"groups.{name}.variants.{variant}.{field}");
        return Has($"groups.{name}.{field}") ? Text($"groups.{name}.{field}") : null;
    }

    /// <summary>
    /// Calls the stored source on every lookup, so whatever variant it answers at that moment
    /// applies.
    /// </summary>
    static string? GroupText(string group, string field) => GroupText(group, field, _groupVariant());

    /// <summary>
    /// The windows and tempo clusters are special-cased before group lookup. A cluster with no name
    /// of its own uses the "other" group's name, which the ! takes to exist.
    /// </summary>
    public static string GroupName(string cluster)
    {
        if (cluster == "windows") return Text("schedule.deviceLimits.windows");
        if (cluster == "tempo") return AppName;
        return GroupText(cluster, "name") ?? GroupText("other", "name")!;
    }

    /// <summary>
    /// Prefers the group's spoken form; otherwise lower-cases the display name, which may itself be
    /// the "other" fallback.
    /// </summary>
    public static string SpokenGroup(string cluster) =>
        GroupText(cluster, "spoken") ?? GroupName(cluster).ToLowerInvariant();

    /// The closed posture with its verb.
    public static string ClosedPhrase(string cluster) =>
        (GroupText(cluster, "closed") ?? GroupText("other", "closed")!).TrimEnd('.');

    /// <summary>
    /// Zero or a negative remaining reads as spent; DayLeft below follows the same rule.
    /// </summary>
    public static string BudgetLine(int remaining, int total) => remaining > 0
        ? Format("copy.budgetLine", ("remaining", remaining), ("total", total))
        : BudgetSpent;

    public static string WindowsTimeUsedUp => Text("copy.windowsTimeUsedUp");

    public static string BudgetSpent => Text("copy.budgetSpent");

    public static string DayLeft(int remaining, int total) => remaining > 0
        ? Format("copy.dayLeft", ("remaining", remaining), ("total", total))
        : BudgetSpent;

    public static string SpentToday(string cluster) => Format("copy.spentToday", ("group", GroupName(cluster)));

    public static string BudgetHeld(int total) => Format("copy.budgetHeld", ("total", total));

    /// <summary>
    /// Both lists empty gives the locked line. Otherwise open groups come first and counted groups
    /// second, joined by a space; names are not de-duplicated here, unlike in GroupList.
    /// </summary>
    public static string OpenAndBudget(IReadOnlyList<string> open, IReadOnlyList<string> counted)
    {
        var openNames = open.Select(GroupName).ToArray();
        var countedNames = counted.Select(GroupName).ToArray();
        if (openNames.Length == 0 && countedNames.Length == 0) return Text("copy.whatIsOpenLocked");
        var parts = new List<string>();
        if (openNames.Length != 0)
            parts.Add(Format("copy.groupsOpen", ("groups", Listed(openNames)), ("count", openNames.Length)));
        if (countedNames.Length != 0)
            parts.Add(Format("copy.groupsOnBudget", ("groups", Listed(countedNames)), ("count", countedNames.Length)));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// A null posture reads as open, the same as an open uncounted one; a shut posture reads as
    /// shut regardless of IsCounted.
    /// </summary>
    public static string Posture(Posture posture) => Text(
        posture is null ? "postures.labels.open"
        : !posture.IsOpen ? "postures.labels.shut"
        : posture.IsCounted ? "postures.labels.counted"
        : "postures.labels.open");

    /// <summary>
    /// A missing time or zone name becomes an empty slot. A day of "today" or null is today and
    /// "tomorrow" is tomorrow; any other string is passed through as the day's own wording.
    /// </summary>
    public static string Opening(Unlock opening, string timeZoneIdentifier)
    {
        var time = opening.At is { } at ? PolicyTime.Clock(at, timeZoneIdentifier) : "";
        var zone = opening.ZoneName ?? "";
        return opening.Day switch
        {
            "today" or null => Format("copy.openingToday", ("zone", zone), ("time", time)),
            "tomorrow" => Format("copy.openingTomorrow", ("zone", zone), ("time", time)),
            var day => Format("copy.openingDay", ("zone", zone), ("day", day), ("time", time)),
        };
    }

    public static string ThenMinutes(int minutes) => Format("copy.thenMinutes", ("minutes", minutes));

    public static string ScreenTimeToday => Text("usageReport.card");

    public static string ScreenTimePc => Text("usageReport.pcTab");

    public static string ScreenTimeTitle => Text("usageReport.title");

    /// <summary>
    /// Negative per-app minutes count as zero so they cannot pull the total down.
    /// </summary>
    public static int ScreenTimeMinutes(IEnumerable<AppUsageSummary> apps) =>
        apps.Sum(app => Math.Max(0, app.Minutes));

    /// <summary>
    /// Zero or less reads as unknown rather than zero minutes. Example: 135 gives 2 hours and 15
    /// minutes; 59 stays in minutes.
    /// </summary>
    public static string ScreenTimeAmount(int minutes)
    {
        if (minutes <= 0) return Text("usageReport.unknown");
        return minutes >= 60
            ? Format("copy.durationHours", ("hours", minutes / 60), ("minutes", minutes % 60))
            : Format("copy.durationMinutes", ("minutes", minutes));
    }

    /// <summary>
    /// The default source answers null, so until UseGroupVariant is called every group reads its
    /// default wording. Being static, one source is shared by every caller.
    /// </summary>
    static Func<string?> _groupVariant = () => null;

    /// Several reminders due together, told as one balloon.
    public static class Bundle
    {
        /// <summary>
        /// Above this many items the balloon gives a count-only title and an open-the-app line
        /// instead of tasks.
        /// </summary>
        public const int ListLimit = 10;
        /// <summary>
        /// The most lines of tasks, including the "and more" line, shown before the rest collapse
        /// into a count.
        /// </summary>
        public const int BalloonLines = 5;
        /// <summary>
        /// The longest body BalloonBody aims for; it drops task lines until the joined text fits.
        /// </summary>
        public const int BalloonBodyLength = 255;

        /// <summary>
        /// items must be non-empty, since the first item's due time is the one compared. Mixed due
        /// times use a title without a time; a shared time names it (or an empty slot if DueAt is
        /// null) up to ListLimit items; beyond that the title gives only the count.
        /// </summary>
        public static (string Title, string Body) Soon(IReadOnlyList<DeviceReminder> items, string timeZoneIdentifier)
        {
            var first = items[0];
            var sameDue = items.All(item => item.DueAt == first.DueAt);
            (string, object) count = ("count", items.Count);
            var title = !sameDue
                ? Format("chores.bundle.dueTitleMixed", count)
                : items.Count <= ListLimit
                    ? Format("chores.bundle.dueTitlePC", count, ("time", first.DueAt is { } due ? LocalClock(due, timeZoneIdentifier) : ""))
                    : Format("chores.bundle.countOnlyTitlePC", count);
            // Over ListLimit no task lines are listed at all.
            if (items.Count > ListLimit) return (title, Text("chores.bundle.openApp"));

            // Per-item times are added only when due times differ and the item has one; with a
            // shared time the title already carries it.
            var lines = items.Select(item => !sameDue && item.DueAt is { } at
                ? Format("chores.bundle.itemWithTime", ("chore", item.Title), ("time", LocalClock(at, timeZoneIdentifier)))
                : item.Title).ToList();
            // The closing line is added when any item is time-sensitive.
            var last = items.Any(item => item.Level == "timeSensitive") ? Text("chores.bundle.lastReminder") : null;
            return (title, BalloonBody(lines, last));
        }

        /// <summary>
        /// Example: 7 tasks start as 4 shown plus "and 3 more", then the optional last line. If the
        /// joined body is longer than BalloonBodyLength, one task fewer is shown and the count
        /// grows, until it fits or one task remains; then it is returned even if still too long.
        /// </summary>
        static string BalloonBody(IReadOnlyList<string> tasks, string? last)
        {
            // With more than BalloonLines tasks, one slot is kept for the "and more" line; with
            // BalloonLines or fewer, all are shown.
            var shown = tasks.Count > BalloonLines ? BalloonLines - 1 : tasks.Count;
            while (true)
            {
                var lines = tasks.Take(shown).ToList();
                if (shown < tasks.Count) lines.Add(Format("chores.bundle.andMore", ("count", tasks.Count - shown)));
                if (last is not null) lines.Add(last);
                var body = string.Join("\n", lines);
                if (body.Length <= BalloonBodyLength || shown <= 1) return body;
                shown--;
            }
        }
    }

    /// The kid's own schedule, in words that fall back to English when the copy file has none.
    public static class Own
    {
        /// <summary>
        /// Looks up ownPlan.&lt;key&gt; and uses the English fallback when the copy file has none.
        /// Values are strings, so numbers are written by callers with the invariant culture.
        /// </summary>
        static string Say(string key, string fallback, params (string Name, string Value)[] values) =>
            Vocabulary.Current.FormatOr("ownPlan." + key, fallback, values);

        /// <summary>
        /// Here zone is a time-zone identifier, not a schedule zone name.
        /// </summary>
        static string Clock(DateTimeOffset at, string zone) => PolicyTime.Clock(at, zone);

        /// <summary>
        /// Quiet and Remind are named; every other choice reads as remind and cover.
        /// </summary>
        public static string Choice(OwnChoice choice) => choice switch
        {
            OwnChoice.Quiet => Say("choices.quiet", "Quiet"),
            OwnChoice.Remind => Say("choices.remind", "Remind"),
            _ => Say("choices.cover", "Remind and cover"),
        };

        /// <summary>
        /// The short forms need their timestamps: Remind needs ReminderAt, Cover needs both
        /// ReminderAt and CoverAt. Otherwise the row falls back to the bare choice name.
        /// </summary>
        public static string Row(OwnZoneWindow window, string zone) => window switch
        {
            { Choice: OwnChoice.Remind, ReminderAt: { } reminder } =>
                Say("rowRemindShort", "Remind · reminder {reminder}", ("reminder", Clock(reminder, zone))),
            { Choice: OwnChoice.Cover, ReminderAt: { } reminder, CoverAt: { } cover } =>
                Say("rowCoverShort", "Remind and cover · reminder {reminder}, cover {cover}", ("reminder", Clock(reminder, zone)), ("cover", Clock(cover, zone))),
            _ => Choice(window.Choice),
        };

        public static string Span(OwnZoneWindow window, string zone) => Clock(window.Start, zone) + " – " + Clock(window.End, zone);

        public static string BandTitle(string zoneName) => Say("bandTitle", "{zone} · your own schedule", ("zone", zoneName));

        /// <summary>
        /// Null when the plan has no parent name.
        /// </summary>
        public static string? PlanName(OwnPlan plan) =>
            plan.ParentName is { } name ? Format("ownPlan.namedPlan", ("name", name)) : null;

        public static string BandTitle(string zoneName, OwnPlan plan) =>
            PlanName(plan) is { } name
                ? Format("ownPlan.bandTitleNamed", ("zone", zoneName), ("plan", name))
                : BandTitle(zoneName);

        /// <summary>
        /// With no plan, or a plan without a parent name, the plan slot reads as "your plan".
        /// </summary>
        public static string DeviceLine(string deviceName, OwnPlan? plan) =>
            Format("ownPlan.deviceLine", ("device", deviceName), ("plan", (plan is null ? null : PlanName(plan)) ?? Text("ownPlan.yourPlan")));

        public static string PlanTitle => Say("title", "Your own schedule");

        /// <summary>
        /// Reads the path directly with its own fallback rather than through Say.
        /// </summary>
        public static string NoPlan => Vocabulary.Current.TextOrNull("ownPlan.noOwnPlan") ?? "No own schedule";

        /// <summary>
        /// A reminder still ahead of now is mentioned before the cover; a passed or missing
        /// reminder leaves the cover alone. CoverAt must be set in both branches.
        /// </summary>
        public static string NextCover(OwnZoneWindow next, DateTimeOffset now, string zone)
        {
            if (next.ReminderAt is { } reminder && reminder > now)
                return Say("nextReminderThenCover", "A reminder at {reminder}, then {zone} at {cover}, when the cover comes up.",
                    ("reminder", Clock(reminder, zone)), ("zone", next.ZoneName), ("cover", Clock(next.CoverAt!.Value, zone)));
            return Say("nextCover", "{zone} at {time}, when the cover comes up.",
                ("zone", next.ZoneName), ("time", Clock(next.CoverAt!.Value, zone)));
        }

        /// <summary>
        /// Rounded up to whole minutes with a floor of one, so a time already reached still reads
        /// as a minute. Example: 90 seconds left reads as 2 minutes.
        /// </summary>
        public static string Count(DateTimeOffset until, DateTimeOffset now) =>
            Duration(TimeSpan.FromMinutes(Math.Max(1d, Math.Ceiling((until - now).TotalMinutes))));

        public static string CountUntil(OwnZoneWindow next, string zone) =>
            Say("countUntilLine", "until {zone} · {time}", ("zone", next.ZoneName), ("time", Clock(next.CoverAt!.Value, zone)));

        public static string TodaysZones => Say("todaysZones", "Today’s zones");

        public static string Now => Say("now", "now");

        public static string ChangeOnline => Say("changeOnline", "Change your schedule online");

        public static string WhenCover(DateTimeOffset cover, string zone) =>
            Say("whenCover", "When the cover comes up at {time}", ("time", Clock(cover, zone)));

        public static string CoverChoices => Say("coverChoices", "Keep going · 5, 10, 15 or 30 min");

        public static string KeepGoing => Say("keepGoing", "Keep going");

        public static string DoneForToday => Say("doneForToday", "Done for today");

        public static string EitherOne => Say("eitherOne", "Either one puts it away with one click, as often as you like. Everything you had open stays open under it.");

        public static string Pause => Say("pause", "Pause reminders for an hour");

        public static string OpenTempo => Say("openTempo", "Open Time Gates");

        public static string PauseOutlook(OwnPauseOutlook outlook, DateTimeOffset now, string zone)
        {
            var time = Clock(outlook.Until, zone);
            // The detailed lines need the pause to end during a zone and a next reminder with a
            // time; if any of the three is missing, the plain wait-until line is used.
            if (outlook.EndsDuring is not { } during || outlook.NextReminder is not { } nextReminder || nextReminder.ReminderAt is not { } reminder)
                return Say("pauseWait", "Reminders and the cover wait until {time}.", ("time", time));
            (string Name, string Value)[] values =
            {
                ("time", time), ("zone", during.ZoneName), ("nextZone", nextReminder.ZoneName), ("reminder", Clock(reminder, zone))
            };
            // Calendar dates in the family's zone decide whether the reminder falls tomorrow; both
            // wordings share the same values.
            return PolicyTime.Convert(reminder, zone).Date > PolicyTime.Convert(now, zone).Date
                ? Say("pauseUntilTomorrow", "Reminders and the cover wait until {time}. If the hour ends during {zone}, nothing comes up until {nextZone}’s reminder at {reminder} tomorrow.", values)
                : Say("pauseUntil", "Reminders and the cover wait until {time}. If the hour ends during {zone}, nothing comes up until {nextZone}’s reminder at {reminder}.", values);
        }

        /// <summary>
        /// Without a cover time the reminder says the zone is on now and gives its span.
        /// </summary>
        public static (string Title, string Body) Reminder(OwnZoneWindow window, DateTimeOffset now, string zone)
        {
            var start = Clock(window.Start, zone);
            var end = Clock(window.End, zone);
            if (window.CoverAt is not { } cover)
                return (Say("remindNowTitle", "{zone} now", ("zone", window.ZoneName)),
                    Say("remindNowBody", "{zone} is {start} – {end}.", ("zone", window.ZoneName), ("start", start), ("end", end)));
            // Minutes to the cover round up with a floor of one: 4 min 20 s reads as 5, and a
            // cover already passed reads as 1.
            var minutes = Math.Max(1, (int)Math.Ceiling((cover - now).TotalMinutes));
            return (Say("reminderTitle", "{zone} in {minutes} min", ("zone", window.ZoneName), ("minutes", minutes.ToString(CultureInfo.InvariantCulture))),
                Say("reminderBody", "{zone} is {start} – {end}. The cover comes up at {cover}.",
                    ("zone", window.ZoneName), ("start", start), ("end", end), ("cover", Clock(cover, zone))));
        }

        public static string CoverDate(DateTimeOffset now, string zone) =>
            Say("coverDate", "{date} · {time}", ("date", Day(now, zone)), ("time", Clock(now, zone)));

        public static string Day(DateTimeOffset at, string zone) => PolicyTime.Format(at, zone, "dddd d MMMM");

        public static string CoverEyebrow(OwnZoneWindow window, string zone) =>
            Say("coverEyebrow", "{zone} · {start} – {end}", ("zone", window.ZoneName), ("start", Clock(window.Start, zone)), ("end", Clock(window.End, zone)));

        public static string CoverHeadline(OwnZoneWindow window, DateTimeOffset now, string zone) =>
            Say("coverHeadline", "It’s {time}. You scheduled {zone} until {end}.", ("time", Clock(now, zone)), ("zone", window.ZoneName), ("end", Clock(window.End, zone)));

        /// <summary>
        /// Written with the invariant culture, as Say takes only strings.
        /// </summary>
        public static string Minutes(int minutes) =>
            Say("minutesOption", "{minutes} min", ("minutes", minutes.ToString(CultureInfo.InvariantCulture)));

        public static string CoverHelp => Say("coverHelp", "Keep going brings this back when the time is up. Done for today puts it away until tomorrow. Everything you had open is still here, just as you left it.");

        public static string KeptGoingTitle(DateTimeOffset until, string zone) =>
            Say("keptGoingTitle", "Keep going until {time}", ("time", Clock(until, zone)));

        public static string KeptGoingBody(DateTimeOffset until, string zone) =>
            Say("keptGoingBody", "The cover comes back at {time}.", ("time", Clock(until, zone)));
    }

    /// The reminder plan a parent picks for chores.
    public static class Plan
    {
        public static string Title => Text("chores.plan.title");

        public static string FirstRun => Text("chores.plan.firstRun");

        public static string StartLabel => Text("chores.plan.startLabel");

        public static string AllChoresNote => Text("chores.plan.allChoresNote");

        public static string DoneStopsRest => Text("chores.plan.doneStopsRestPC");

        public static string FooterLink => Text("chores.plan.footerLink");

        public static string Today => Text("copy.dayToday");

        /// <summary>
        /// Borrows the save and cancel wording from other screens' paths.
        /// </summary>
        public static string Save => Text("requests.notify.apps.save");

        public static string Cancel => Text("sayWhen.cancel");

        /// <summary>
        /// Finds minutes in ReminderPlan.Starts and uses the label with the same index; a value not
        /// in the list falls back to label 1.
        /// </summary>
        public static string Choice(int minutes)
        {
            var index = ReminderPlan.Starts.ToList().IndexOf(minutes);
            return Text($"chores.plan.choices.{(index < 0 ? 1 : index)}.label");
        }

        public static string SameAsOthers(int usual) => Text("chores.plan.sameAsOthers") + " · " + Choice(usual);

        /// <summary>
        /// Zero or a negative start means reminders only at the due time.
        /// </summary>
        public static string Line(int start) => start <= 0
            ? Text("chores.plan.lineDueOnly")
            : Format("chores.plan.lineFrom", ("start", Short(start)));

        /// <summary>
        /// Whole hours are written in hours, anything else in minutes, as fixed English: 120 gives
        /// "2 h", 90 gives "90 min", 0 gives "0 h".
        /// </summary>
        public static string Short(int minutes) => minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes} min";

        /// <summary>
        /// No steps, one step and several steps each have their own line; with several, the first
        /// step is skipped and the rest are written by StepList.
        /// </summary>
        public static string Rhythm(int start, bool holds)
        {
            var steps = ReminderPlan.StepsFor(start, holds);
            return steps.Count switch
            {
                0 => Text("chores.plan.rhythmNone"),
                1 => Text("chores.plan.rhythmOnly"),
                _ => Format("chores.plan.rhythmPC", ("steps", StepList(steps.Skip(1).ToArray()))),
            };
        }

        /// <summary>
        /// Returns null when the plan yields no times, so callers can show the rhythm alone. When
        /// tomorrow is set, the lower-cased tomorrow word follows the due time.
        /// </summary>
        public static string? Preview(string chore, DateTimeOffset dueAt, int start, bool holds, string timeZone, bool tomorrow = false)
        {
            var times = ReminderPlan.Times(start, dueAt, holds);
            if (times.Count == 0) return null;
            var time = PolicyTime.Clock(dueAt, timeZone);
            if (tomorrow) time = time + " " + Text("copy.dayTomorrow").ToLowerInvariant();
            return Format("chores.plan.preview", ("chore", chore), ("time", time),
                ("times", string.Join(", ", times.Select(at => PolicyTime.Clock(at, timeZone)))));
        }

        /// <summary>
        /// Without a chore to preview, the rhythm is described as if nothing is held. Otherwise
        /// whether that chore holds shapes both the rhythm and the preview, and the preview is
        /// appended when there is one.
        /// </summary>
        public static string Sentence(DashboardSnapshot snapshot, int start)
        {
            if (ReminderPlan.PreviewChore(snapshot, start) is not { } preview) return Rhythm(start, false);
            var holds = ReminderPlan.Holds(preview.Chore, snapshot.Policy);
            var rhythm = Rhythm(start, holds);
            var sentence = Preview(preview.Chore.Title, preview.DueAt, start, holds, snapshot.Policy.TimeZoneIdentifier, preview.Tomorrow);
            return sentence is null ? rhythm : rhythm + " " + sentence;
        }

        public static string TodayTimes(ChoreOccurrence chore, int start, CompiledPolicy policy)
        {
            var times = ReminderPlan.Times(start, chore.DueAt, ReminderPlan.Holds(chore, policy));
            return times.Count == 0
                ? Text("chores.plan.rhythmNone")
                : string.Join(", ", times.Select(at => PolicyTime.Clock(at, policy.TimeZoneIdentifier)));
        }

        /// <summary>
        /// Whole-hour steps come first as hours, then the rest as one minutes group joined with
        /// "and", whatever the input order. Example: [60, 120, 30, 15] gives "1 hour, 2 hours, 30
        /// and 15 minutes". Written in fixed English.
        /// </summary>
        internal static string StepList(IReadOnlyList<int> minutes)
        {
            var parts = minutes.Where(value => value % 60 == 0)
                .Select(value => value / 60)
                .Select(hours => hours == 1 ? "1 hour" : $"{hours} hours")
                .ToList();
            var rest = minutes.Where(value => value % 60 != 0)
                .Select(value => value.ToString(CultureInfo.InvariantCulture))
                .ToList();
            if (rest.Count > 0)
                parts.Add((rest.Count == 1 ? rest[0] : string.Join(", ", rest.Take(rest.Count - 1)) + " and " + rest[^1]) + " minutes");
            return string.Join(", ", parts);
        }
    }

    /// A kid can put their own task on their list from an allowed device.
    public static class SendTask
    {
        /// <summary>
        /// These lines are fixed English in code; only DueNow, Due and Cancel below go through the
        /// copy file.
        /// </summary>
        public static string AddTask => "Add a task";

        public static string LinePlaceholder => "What needs doing?";

        public static string TileNow => "Now";

        public static string TileBefore(string zoneName) => "Before " + zoneName;

        public static string TileInAnHour => "In 1 hour";

        public static string Note(string clock) =>
            "It goes on your list with a reminder at " + clock + ". Your parents can see it.";

        public static string Add => "Add to my tasks";

        public static string Adding => "Adding your task…";

        public static string AddFailed => "That task was not added. Try again in a moment.";

        public static string LimitReached => "That is 20 of your own tasks today. Finish one first.";

        /// The name the family chose, when there is one.
        public static string FromParent(string name) => name is { Length: > 0 } ? "from " + name : "from a parent";

        public static string AddedByYou => "added by you";

        public static string Remove => "Remove";

        public static string RemoveFailed => "That task was not removed. Try again in a moment.";

        /// <summary>
        /// A null or empty name falls back to "A parent".
        /// </summary>
        public static string SentTitle(string name) =>
            name is { Length: > 0 } ? name + " sent you a task" : "A parent sent you a task";

        public static string SentBody(string title, string when) => title + " · " + when;

        public static string DueNow => Text("chores.dueNow");

        public static string Due => Text("chores.family.due");

        public static string Cancel => Text("sayWhen.cancel");
    }
}
