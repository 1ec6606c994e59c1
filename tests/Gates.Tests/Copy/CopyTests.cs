using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Gates.Core;

namespace Gates.Tests.Copy;

/// Tests that read or swap Vocabulary.Current run in this collection, alone.
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class VocabularyCollection {
    public const string Name = "Vocabulary";
}

[Collection(VocabularyCollection.Name)]
public class CopyTests {
    // A placeholder left unfilled, or a dotted path that came back as itself.
    static readonly Regex Unworded = new(@"\{\w+\}|(^|\s)[a-z]\w*(\.[\w-]+)+");

    readonly List<string> _unworded = [];

    void Check(string? text, [CallerArgumentExpression(nameof(text))] string call = "") {
        if (string.IsNullOrWhiteSpace(text) || Unworded.IsMatch(text)) _unworded.Add($"{call} => \"{text}\"");
    }

    void Differs(string text, string fallback, [CallerArgumentExpression(nameof(text))] string call = "") {
        Check(text, call);
        if (text == fallback) _unworded.Add($"{call} fell back to \"{fallback}\"");
    }

    [Fact]
    public void Every_text_GatesCopy_shows_has_wording_with_its_placeholders_filled() {
        Vocabulary.Use(Vocabulary.Bundled);
        var now = new DateTimeOffset(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
        const string tz = "UTC";
        string[] groups = ["play", "social"];

        foreach (var property in typeof(GatesCopy).GetNestedTypes().Prepend(typeof(GatesCopy))
                     .SelectMany(type => type.GetProperties(BindingFlags.Public | BindingFlags.Static))) {
            var value = property.GetValue(null);
            if (value is IReadOnlyList<string> list) {
                if (list.Count == 0) _unworded.Add(property.Name + " is empty");
                foreach (var item in list) Check(item, property.Name);
            }
            else Check((string?)value, property.Name);
        }

        // The words a fallback would otherwise hide.
        foreach (var zone in SendTask.DueZones.Append("sleep")) Differs(GatesCopy.ZoneName(zone), zone);
        Check(GatesCopy.ZoneName(new ScheduleWindow("1", "afterSchool", "After school", "weekend", "2025-03-08", now, now, now, false,
            new Dictionary<string, Posture>(), [], true)));
        foreach (var template in new[] { "school-day", "weekend", "vacation" }) Differs(GatesCopy.TemplateName(template), template);
        foreach (var group in Groups.All.Where(group => !Groups.IsRetired(group))) {
            if (group != "other") Differs(GatesCopy.GroupName(group), GatesCopy.GroupName("other"));
            Check(GatesCopy.SpokenGroup(group)); Check(GatesCopy.ClosedPhrase(group));
        }
        Assert.True(Groups.IsRetired("socialVideo"));
        Assert.Equal(GatesCopy.GroupName("other"), GatesCopy.GroupName("socialVideo"));
        Assert.All(new IReadOnlyList<string>[] { Groups.Grid, Groups.HeldByTasks, Groups.Classifiable, [Groups.Schoolwork, Groups.DefaultGrantGroup, Groups.OpensAllWhenOpen] },
            ids => Assert.Subset(Groups.All.ToHashSet(), ids.ToHashSet()));
        Check(GatesCopy.GroupName("windows")); Check(GatesCopy.GroupName("tempo"));
        Check(new BudgetLine("windows", 10, 60, false).Name);

        foreach (var connected in new bool?[] { true, false, null })
            foreach (var cached in new[] { true, false }) {
                Check(GatesCopy.Connection(connected, cached)); Check(GatesCopy.Connection(connected, cached, ProtectionMode.ScreenTimeOff));
            }
        Check(GatesCopy.WindowTitle("Sam"));
        foreach (var minutes in new[] { 15, 5, 2, 1, 0 }) {
            Check(GatesCopy.WarningVoice(minutes, "play"));
            if (WarningLadder.Step(minutes, "play") is { Sound: { } sound }) Check(sound);
        }
        foreach (var cluster in new[] { "play", "banned" }) {
            Check(GatesCopy.Closed(cluster, "17:00"));
            foreach (var app in new[] { "Minecraft", null })
                foreach (var opensAt in new[] { "17:00", null }) Check(GatesCopy.AppClosed(app, cluster, opensAt));
        }
        Check(GatesCopy.ClosedWholeDevice("17:00"));
        Check(GatesCopy.SnoozeButton(0)); Check(GatesCopy.SnoozeButton(2));

        var asked = new AccessRequest(AccessRequestState.Pending, now.AddMinutes(-5), now.AddMinutes(5), now);
        var approved = asked with { State = AccessRequestState.Approved };
        var declined = asked with { State = AccessRequestState.Declined };
        Check(GatesCopy.RequestStatus(asked, now)); Check(GatesCopy.RequestStatus(asked with { At = now }, now));
        Check(GatesCopy.RequestStatus(asked, now.AddMinutes(10)));
        Check(GatesCopy.RequestStatus(approved with { Minutes = 15, UnavailableReason = "Bedtime started." }, now));
        Check(GatesCopy.RequestStatus(approved with { UnavailableReason = "Bedtime started" }, now));
        Check(GatesCopy.RequestStatus(approved with { Minutes = 15, Cluster = "play" }, now));
        Check(GatesCopy.RequestStatus(declined with { DeclineReason = "Dinner first" }, now));
        Check(GatesCopy.RequestStatus(approved, now, snoozeReady: true)); Check(GatesCopy.RequestStatus(approved, now, unavailableZone: "Bedtime"));
        Check(GatesCopy.RequestStatus(approved, now)); Check(GatesCopy.RequestStatus(declined, now));

        var chore = new ChoreOccurrence("1", "Dishes", now.AddHours(-1)) { Zone = "school", Holds = groups };
        var second = chore with { Id = "2", Title = "Homework" };
        Check(GatesCopy.ChoreHoldBody("Dishes")); Check(GatesCopy.ChoreHoldBody("Dishes", 2, "play"));
        Check(GatesCopy.ChecklistHoldBody("Dishes", 0)); Check(GatesCopy.ChecklistHoldBody("Dishes", 2));
        Check(GatesCopy.ChoreDueBefore("Dinner")); Check(GatesCopy.ChoreDue(now, tz)); Check(GatesCopy.ChoreSelfReported(now, tz));
        Check(GatesCopy.PhotoWaiting(now, tz)); Check(GatesCopy.CheckingEyebrow("School")); Check(GatesCopy.CannotCheckEyebrow("School"));
        Check(GatesCopy.ChoreLadderVoice("Dishes")); Check(GatesCopy.ChoreOverdue(5)); Check(GatesCopy.OverBy(5));
        Check(GatesCopy.ChoreWhen(chore, now, tz)); Check(GatesCopy.ChoreWhen(chore, now.AddHours(-2), tz));
        Check(GatesCopy.ChoreReminder("Dishes", 10)); Check(GatesCopy.ChoreStillToDo("Dishes", "Dinner"));
        Check(GatesCopy.UntilChoreHolds("Dishes")); Check(GatesCopy.FromLastNightEyebrow("School"));
        foreach (var days in new[] { 0, 1, 3 }) Check(GatesCopy.OverdueSince(now.AddDays(-days), now, tz));
        Check(GatesCopy.ChoreLateReceipt(chore with { State = ChoreState.Excused }, now, tz));
        Check(GatesCopy.ChoreLateReceipt(chore with { State = ChoreState.Done, DoneAt = now }, now, tz));
        Check(GatesCopy.ChoreLateReceipt(chore with { State = ChoreState.Done }, now, tz));
        Check(GatesCopy.SaidWhen(new ChoreCommitment("1", "", "17:00")));
        foreach (var zone in new[] { "school", "afterSchool", "afterDinner", "dinner" }) Check(GatesCopy.SaidWhen(new ChoreCommitment("1", zone, null!)));
        Check(GatesCopy.ExcuseStatus(new ExcuseRequest("1", "1", "2025-03-10", ExcuseRequestState.Pending, now)));
        foreach (var reason in new[] { "doNow", "afterSchool", "letsTalk", null }) Check(GatesCopy.ExcuseDeclined(reason));
        Check(GatesCopy.WarningEyebrow("School")); Check(GatesCopy.MoreChores(3));
        foreach (var chores in new ChoreOccurrence[][] { [chore], [chore, second], [chore, second with { Zone = "dinner" }] }) {
            Check(GatesCopy.ChoreLadderQuiet(chores, groups)); Check(GatesCopy.UntilChoresHold(chores, []));
        }
        Check(GatesCopy.ChoreReopened("Dishes", null)); Check(GatesCopy.ChoreReopened("Dishes", "Not clean yet"));
        Check(GatesCopy.BankTitle("Sam")); Check(GatesCopy.BountyDueSoon("Mow the lawn", now, tz, 10));
        Check(GatesCopy.BountyReturned(null)); Check(GatesCopy.BountyReturned("Too short")); Check(GatesCopy.ReopenCountdown(now, tz));
        Check(GatesCopy.ExamplePhotoShownBecause("Dishes", 10)); Check(GatesCopy.ExamplePhotoPlaceholder("Dishes"));
        Check(GatesCopy.NoCamera("")); Check(GatesCopy.NoCamera("your phone"));
        foreach (var kind in new[] { "ipados", "ios", "android" }) Check(GatesCopy.OwnDeviceName(new PhotoDevice("1", kind, "Sam"), "Sam"));
        Check(GatesCopy.PhotoSent(now, tz)); Check(GatesCopy.PhotoReceived("Dishes", "Sam’s phone")); Check(GatesCopy.BudgetUp("Games", "School"));
        Check(GatesCopy.SafetyReleaseButton(0)); Check(GatesCopy.SafetyReleaseButton(2)); Check(GatesCopy.Restarted(now, tz));
        Check(GatesCopy.SafetyReleaseReceipt(now, tz)); Check(GatesCopy.SafetyReleaseReceipt(now, tz, pending: true));

        var off = new PasswordScreenTimeOff(now.AddHours(-1), now.AddMinutes(45), now.AddHours(1));
        Check(GatesCopy.PcBandTitle(off, tz)); Check(GatesCopy.PcBandBody(off, tz)); Check(GatesCopy.PcUntil(off, tz)); Check(GatesCopy.PcBudgetsWait(off, tz));
        Check(GatesCopy.PasswordOffStatusLine(off, now, tz)); Check(GatesCopy.PasswordOffStatusLine(off, now.AddHours(2), tz));
        Check(GatesCopy.ParentSignInEyebrow(now, tz)); Check(GatesCopy.ParentSignInNextCode(now.AddMinutes(5), now, tz));
        foreach (var minutes in new[] { 0, 5, 125 }) Check(GatesCopy.Duration(TimeSpan.FromMinutes(minutes)));
        foreach (var days in new[] { 0, 1, 3 }) Check(GatesCopy.OpeningClock(now.AddDays(days).AddHours(1), now, tz));
        Check(GatesCopy.OpensIn(now.AddHours(1), now, tz)); Check(GatesCopy.SnoozeNotHere("Bedtime")); Check(GatesCopy.LeftFor("play"));
        Check(GatesCopy.LeftInZone("School", null)); Check(GatesCopy.LeftInZone("School", "15:45"));
        Check(GatesCopy.NextChange("Dinner", "18:00")); Check(GatesCopy.NextChange("Dinner", "18:00", "17:45"));
        foreach (var left in new[] { 0, 1, 3 }) Check(GatesCopy.SnoozesLeft(left));
        Check(GatesCopy.SnoozesLeftShort(2)); Check(GatesCopy.OpenGroups(["banned"])); Check(GatesCopy.OpenGroups(["play", "social", "video"]));
        Check(GatesCopy.StatusLine(null, now, ProtectionMode.TestingDisabled, passwordOff: off, timeZoneIdentifier: tz));
        Check(GatesCopy.StatusLine(null, now, ProtectionMode.TestingDisabled, passwordOff: off with { ReturnAt = null }, timeZoneIdentifier: tz));
        Check(GatesCopy.StatusLine(null, now, ProtectionMode.ScreenTimeOff)); Check(GatesCopy.StatusLine(null, now, ProtectionMode.FailedOpen));
        Check(GatesCopy.StatusLine(null, now, ProtectionMode.FailedOpen, failedOpenReason: "crashLoop"));
        Check(GatesCopy.StatusLine(now.AddHours(-2), now, ProtectionMode.Active)); Check(GatesCopy.StatusLine(now, now, ProtectionMode.Active));
        foreach (var ago in new[] { 0.1, 5, 125 }) Check(GatesCopy.Updated(Freshness.Elapsed(now.AddMinutes(-ago), now)));
        Check(GatesCopy.PlanStale(Freshness.Elapsed(null, now)));
        Check(GatesCopy.BountyBoardRow(0)); Check(GatesCopy.BountyBoardRow(2)); Check(GatesCopy.ShoppingRow(0)); Check(GatesCopy.ShoppingRow(3));
        Check(GatesCopy.HeldUntil(["Dishes"])); Check(GatesCopy.HeldUntil(["Dishes", "Homework"]));
        Check(GatesCopy.HoldsAt(["Dishes"], "17:00")); Check(GatesCopy.HoldsAt(["Dishes", "Homework"], "17:00")); Check(GatesCopy.HoldsAtShort("17:00"));
        Check(GatesCopy.HeldEyebrow("School")); Check(GatesCopy.DoneThenReopened("16:00", "17:00")); Check(GatesCopy.ReopenedAt("17:00"));
        Check(GatesCopy.ExcusedReceipt("Dishes")); Check(GatesCopy.LeftInZoneBefore("School", "Dinner", "18:00")); Check(GatesCopy.LeftForAt("play", "17:00"));
        Check(GatesCopy.ZoneNext("Dinner")); Check(GatesCopy.ClosedEyebrow("School")); Check(GatesCopy.ZoneOpenEyebrow("School"));
        Check(GatesCopy.ZoneCountingEyebrow("School")); Check(GatesCopy.ClosedUntil("17:00")); Check(GatesCopy.OpensInShort(TimeSpan.FromMinutes(20)));
        Check(GatesCopy.FromParent("Dinner first")); Check(GatesCopy.BountyTrayLine(10, "17:00")); Check(GatesCopy.VersionLine("1.2.3", "456"));
        Check(GatesCopy.SeeingMore(3));

        var build = new ClientUpdate(ClientUpdateState.BelowMinimum, "19041", 19045, 22631);
        foreach (var phase in Enum.GetValues<WindowsUpdatePhase>()) {
            var notice = new WindowsUpdateNotice("22631", WindowsUpdatePriority.Mandatory, now.AddHours(2), phase);
            Check(GatesCopy.UpdateBanner(notice, now)); Check(GatesCopy.NeededUpdater(notice, now));
            Check(GatesCopy.NeededTrayState(notice, now)); Check(GatesCopy.NeededLockBody(build, notice, now));
            Check(GatesCopy.UpdateRow(notice, null, now).Title);
        }
        Check(GatesCopy.UpdateRow(null, new WindowsUpdateCheck(true, null, false), now).Title); Check(GatesCopy.UpdateRow(null, null, now).Title);
        Check(GatesCopy.NeededEyebrow(build)); Check(GatesCopy.NeededLockBody(build, null, now));
        Check(GatesCopy.RecommendedSuffix(build with { State = ClientUpdateState.Behind }, null).TrimStart(' ', '·'));
        Check(GatesCopy.InGroup("play")); Check(GatesCopy.InGroupForNow("play", "School", "15:00")); Check(GatesCopy.InGroupForNow("play", null, null));
        Check(GatesCopy.AppOnDevice("Sam’s iPad"));
        foreach (var reason in Enum.GetValues<NotifyReason>()) Check(GatesCopy.ReasonWords(reason));
        Check(GatesCopy.CannotOpenTool("Access is denied"));
        foreach (var posture in new[] { Posture.Open, Posture.Counted, Posture.Shut, null! }) {
            Check(GatesCopy.GatePosture("School", "play", GatesCopy.Posture(posture), null));
            Check(GatesCopy.GatePosture("School", "play", GatesCopy.Posture(posture), "17:00"));
            Check(GatesCopy.TilePostureCloses("School", "play", GatesCopy.Posture(posture), "17:00"));
        }
        Check(GatesCopy.GateChoreWhy("School", "Dishes", null, "17:00", groups)); Check(GatesCopy.GateChoreWhy("School", "Dishes", "overdue since 20:00", null, groups));
        foreach (var (pausing, ending) in new[] { (true, false), (false, true), (false, false) }) Check(GatesCopy.PillPrefix(pausing, ending));
        Check(GatesCopy.ReturnVoice(5)); Check(GatesCopy.TileHoldsAt(groups, "17:00")); Check(GatesCopy.TileRemindersChange("17:00"));
        Check(GatesCopy.TileChoreWhy("Dishes", "due 17:00", groups));
        Check(GatesCopy.BudgetLine(10, 60)); Check(GatesCopy.BudgetLine(0, 60)); Check(GatesCopy.DayLeft(10, 60));
        Check(GatesCopy.SpentToday("play")); Check(GatesCopy.BudgetHeld(60));
        Check(GatesCopy.OpenAndBudget([], [])); Check(GatesCopy.OpenAndBudget(["play"], ["social"]));
        foreach (var day in new[] { "today", "tomorrow", "Friday" })
            Check(GatesCopy.Opening(new Unlock(UnlockState.OpensAt, now, "dinner", "Dinner", day), tz));
        Check(GatesCopy.ThenMinutes(30));
        foreach (var minutes in new[] { 0, 30, 90 }) Check(GatesCopy.ScreenTimeAmount(minutes));

        var reminders = Enumerable.Range(1, 11).Select(i => new DeviceReminder($"{i}", "chore", now, "2025-03-10", [], $"Task {i}", "")
            { DueAt = now.AddMinutes(i == 1 ? 30 : 15), Level = "timeSensitive" }).ToList();
        foreach (var items in new[] { reminders, reminders.Take(6), reminders.Skip(1).Take(3), reminders.Select(item => item with { DueAt = now }) }) {
            var (title, body) = GatesCopy.Bundle.Soon(items.ToList(), tz);
            Check(title); Check(body);
        }

        var window = new OwnZoneWindow("homework", "Homework", "2025-03-10", now.AddHours(1), now.AddHours(2), OwnChoice.Cover, now.AddMinutes(50), now.AddHours(1));
        var plan = new OwnPlan("1", "1", "Plan", tz, now, [window], "Mum");
        foreach (var choice in Enum.GetValues<OwnChoice>()) Check(GatesCopy.Own.Choice(choice));
        Check(GatesCopy.Own.Row(window, tz)); Check(GatesCopy.Own.Row(window with { Choice = OwnChoice.Remind }, tz)); Check(GatesCopy.Own.Row(window with { Choice = OwnChoice.Quiet }, tz));
        Check(GatesCopy.Own.BandTitle("Homework", plan)); Check(GatesCopy.Own.BandTitle("Homework", plan with { ParentName = null }));
        Check(GatesCopy.Own.DeviceLine("This PC", plan)); Check(GatesCopy.Own.DeviceLine("This PC", null));
        Check(GatesCopy.Own.NextCover(window, now, tz)); Check(GatesCopy.Own.NextCover(window, now.AddMinutes(55), tz));
        Check(GatesCopy.Own.CountUntil(window, tz)); Check(GatesCopy.Own.WhenCover(now, tz)); Check(GatesCopy.Own.Count(now.AddMinutes(5), now));
        Check(GatesCopy.Own.PauseOutlook(new OwnPauseOutlook(now.AddHours(1), null, null), now, tz));
        Check(GatesCopy.Own.PauseOutlook(new OwnPauseOutlook(now.AddHours(1), window, window), now, tz));
        Check(GatesCopy.Own.PauseOutlook(new OwnPauseOutlook(now.AddHours(1), window, window with { ReminderAt = now.AddDays(1) }), now, tz));
        foreach (var (title, body) in new[] { GatesCopy.Own.Reminder(window, now, tz), GatesCopy.Own.Reminder(window with { CoverAt = null }, now, tz) }) {
            Check(title); Check(body);
        }
        Check(GatesCopy.Own.CoverDate(now, tz)); Check(GatesCopy.Own.CoverEyebrow(window, tz)); Check(GatesCopy.Own.CoverHeadline(window, now, tz));
        Check(GatesCopy.Own.Minutes(5)); Check(GatesCopy.Own.KeptGoingTitle(now, tz)); Check(GatesCopy.Own.KeptGoingBody(now, tz));

        foreach (var start in ReminderPlan.Starts.Append(7)) {
            Check(GatesCopy.Plan.Choice(start)); Check(GatesCopy.Plan.Line(start)); Check(GatesCopy.Plan.Rhythm(start, false));
        }
        Check(GatesCopy.Plan.SameAsOthers(60));
        Check(GatesCopy.Plan.Preview("Dishes", now.AddHours(3), 120, false, tz)); Check(GatesCopy.Plan.Preview("Dishes", now.AddHours(3), 120, false, tz, tomorrow: true));

        // Read by the desktop straight through Vocabulary.
        Check(Vocabulary.T("copy.why")); Check(Vocabulary.T("copy.closedChip")); Check(Vocabulary.T("copy.waitingForRules"));
        Check(Vocabulary.T("snooze.explain")); Check(Vocabulary.T("snooze.explainSpent"));

        Assert.True(_unworded.Count == 0, string.Join("\n", _unworded));
    }

    [Fact]
    public void A_served_copy_replaces_the_bundled_one_and_a_malformed_one_is_refused() {
        var served = Vocabulary.TryParse("""{ "copy": { "appName": "Zeitschleusen", "windowTitle": "{kid} · Zeitschleusen" } }"""u8.ToArray(), "v2", "de");
        Assert.NotNull(served);
        Assert.Null(Vocabulary.TryParse("""{ "copy": { "appName": """u8.ToArray(), "v3", "de"));
        Assert.Null(Vocabulary.TryParse("""["copy"]"""u8.ToArray(), "v4", "de"));
        try {
            Vocabulary.Use(served);
            Assert.Equal("v2", Vocabulary.Current.ETag);
            Assert.Equal("Zeitschleusen", GatesCopy.AppName);
            Assert.Equal("Sam · Zeitschleusen", GatesCopy.WindowTitle("Sam"));
        }
        finally {
            Vocabulary.Use(Vocabulary.Bundled);
        }
        Assert.NotEqual("v2", Vocabulary.Current.ETag);
        Assert.Equal(Vocabulary.Bundled.Text("copy.appName"), GatesCopy.AppName);
    }
}
