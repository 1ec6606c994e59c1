using System.Text.Json;
using Gates.Core;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Core;

public class OwnPlanTests
{
    const string Json = """
        { "version": "3", "planID": "p1", "name": "Sam", "timeZoneIdentifier": "UTC", "generatedAt": "2025-03-03T06:00:00Z",
          "parentName": "  Mum ", "features": ["downtime"],
          "windows": [
            { "zoneID": "game", "zoneName": "Games", "dateKey": "2025-03-03", "start": "2025-03-03T16:00:00Z", "end": "2025-03-03T17:00:00Z",
              "choice": "cover", "reminderAt": "2025-03-03T16:40:00Z", "coverAt": "2025-03-03T16:50:00Z" },
            { "zoneID": "read", "zoneName": "Reading", "dateKey": "2025-03-03", "start": "2025-03-03T15:00:00Z", "end": "2025-03-03T16:00:00Z",
              "choice": "remind", "reminderAt": "2025-03-03T15:30:00Z" },
            { "zoneID": "game", "zoneName": "Games", "dateKey": "2025-03-04", "start": "2025-03-04T16:00:00Z", "end": "2025-03-04T17:00:00Z",
              "choice": "quiet" }
          ] }
        """;

    static readonly OwnPlan Plan = OwnPlanParser.Parse(Json);

    [Fact]
    public void The_own_plan_parses_in_time_order_and_rejects_a_bad_window()
    {
        Assert.Equal(["read/2025-03-03", "game/2025-03-03", "game/2025-03-04"], Plan.Windows.Select(window => window.Key));
        Assert.Equal((OwnChoice.Remind, OwnChoice.Cover, OwnChoice.Quiet), (Plan.Windows[0].Choice, Plan.Windows[1].Choice, Plan.Windows[2].Choice));
        Assert.Equal(("Mum", "p1", At("16:50")), (Plan.ParentName, Plan.PlanId, Plan.Windows[1].CoverAt!.Value));
        Assert.Equal(["downtime"], Plan.Features!);
        Assert.Equal("game", Plan.Current(At("16:00"))!.ZoneId);
        Assert.Null(Plan.Current(At("17:00")));
        Assert.Equal(2, Plan.Today(At("20:00")).Count);
        Assert.Throws<JsonException>(() => OwnPlanParser.Parse(Json.Replace("\"quiet\"", "\"nap\"")));
        Assert.Throws<JsonException>(() => OwnPlanParser.Parse(Json.Replace("\"end\": \"2025-03-04T17:00:00Z\"", "\"end\": \"2025-03-04T16:00:00Z\"")));
        Assert.Throws<JsonException>(() => OwnPlanParser.Parse(Json.Replace("\"UTC\"", "\"\"")));
    }

    [Fact]
    public void Reminders_and_covers_come_due_until_answered()
    {
        var choices = new OwnPlanChoices();
        Assert.Equal("read", OwnPlanRules.ReminderDue(Plan, choices, At("15:30"))!.ZoneId);
        OwnPlanRules.MarkReminded(choices, Plan.Windows[0]);
        Assert.Null(OwnPlanRules.ReminderDue(Plan, choices, At("15:31")));
        Assert.Equal("game", OwnPlanRules.ReminderDue(Plan, choices, At("16:45"))!.ZoneId);
        Assert.Null(OwnPlanRules.ReminderDue(Plan, choices, At("16:50")));
        Assert.Equal("game", OwnPlanRules.CoverDue(Plan, choices, At("16:50"))!.ZoneId);
        Assert.Equal(At("17:00"), OwnPlanRules.KeepGoing(choices, Plan.Windows[1], 10, At("16:50").AddSeconds(30)));
        Assert.Null(OwnPlanRules.CoverDue(Plan, choices, At("16:55")));
        Assert.Throws<ArgumentOutOfRangeException>(() => OwnPlanRules.KeepGoing(choices, Plan.Windows[1], 7, At("16:50")));
        var done = new OwnPlanChoices();
        OwnPlanRules.DoneForToday(done, Plan.Windows[1]);
        Assert.Null(OwnPlanRules.CoverDue(Plan, done, At("16:50")));
        Assert.Null(OwnPlanRules.ReminderDue(Plan, done, At("16:45")));
    }

    [Fact]
    public void A_pause_quiets_the_cover_inside_it_for_an_hour()
    {
        var choices = new OwnPlanChoices();
        Assert.Equal("game", OwnPlanRules.NextCover(Plan, choices, At("16:00"))!.ZoneId);
        OwnPlanRules.Pause(choices, At("16:30"));
        Assert.Equal((true, false), (OwnPlanRules.IsPaused(choices, At("17:29")), OwnPlanRules.IsPaused(choices, At("17:30"))));
        Assert.Null(OwnPlanRules.CoverDue(Plan, choices, At("16:50")));
        Assert.Null(OwnPlanRules.ReminderDue(Plan, choices, At("16:45")));
        Assert.Null(OwnPlanRules.NextCover(Plan, choices, At("16:00")));
        var outlook = OwnPlanRules.PauseOutlook(Plan, At("16:30"), At("16:55"));
        Assert.Equal((At("16:55"), "game", "game"), (outlook.Until, outlook.EndsDuring!.ZoneId, outlook.NextReminder!.ZoneId));
        Assert.Null(OwnPlanRules.PauseOutlook(Plan, At("16:30"), At("17:30")).EndsDuring);
        var pausedAfterTheReminder = new OwnPlanChoices();
        OwnPlanRules.Pause(pausedAfterTheReminder, At("16:42"));
        Assert.Null(OwnPlanRules.ReminderDue(Plan, pausedAfterTheReminder, At("16:45")));
    }

    [Fact]
    public void Pruning_drops_answers_for_days_long_past()
    {
        var choices = new OwnPlanChoices { Done = ["game/2025-03-01", "game/2025-03-03"], Reminded = ["read/2025-02-28"], PausedFrom = At("09:00"), PausedUntil = At("10:00") };
        choices.KeptGoingUntil["game/2025-02-20"] = At("10:00");
        choices.Prune(At("12:00", 5));
        Assert.Equal(["game/2025-03-03"], choices.Done);
        Assert.Empty(choices.Reminded);
        Assert.Empty(choices.KeptGoingUntil);
        Assert.Null(choices.PausedUntil);
    }
}
