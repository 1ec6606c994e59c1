using System.Text.Json;
using Gates.Core;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Core;

public class ReminderPlanTests
{
    [Fact]
    public void The_plan_parses_keeps_valid_heads_and_writes_back_only_those()
    {
        using var json = JsonDocument.Parse("""
            { "reminderPlan": { "startMinutes": 30, "chosen": true, "updatedAt": "2025-03-01",
              "chores": { "dishes": 120, "bins": 45, "cat": "60", "bed": 0 } } }
            """);
        var plan = ReminderPlan.Parse(json.RootElement)!;
        Assert.Equal((30, true, "2025-03-01"), (plan.StartMinutes, plan.Chosen, plan.UpdatedAt));
        Assert.Equal((120, 30, 0), (plan.StartFor("dishes"), plan.StartFor("cat"), plan.StartFor("bed")));
        Assert.Equal("""{"startMinutes":30,"chores":{"dishes":120,"bed":0}}""", JsonSerializer.Serialize(plan.Body()));
        using var odd = JsonDocument.Parse("""{ "reminderPlan": { "startMinutes": 45 } }""");
        Assert.Equal((60, false), (ReminderPlan.Parse(odd.RootElement)!.StartMinutes, ReminderPlan.Parse(odd.RootElement)!.Chosen));
        using var none = JsonDocument.Parse("{}");
        Assert.Null(ReminderPlan.Parse(none.RootElement));
    }

    [Fact]
    public void Changing_a_head_or_the_usual_marks_the_plan_chosen()
    {
        var plan = ReminderPlan.Default.WithChore("dishes", 15).WithUsual(120);
        Assert.Equal((120, 15, true, true), (plan.StartMinutes, plan.StartFor("dishes"), plan.HasOwnStart("dishes"), plan.Chosen));
        Assert.False(plan.WithChore("dishes", 45).HasOwnStart("dishes"));
        Assert.Equal(120, plan.WithUsual(7).StartMinutes);
    }

    [Theory]
    [InlineData(120, false, new[] { 120, 60, 30, 15 })]
    [InlineData(120, true, new[] { 120, 60, 30 })]
    [InlineData(0, false, new int[0])]
    [InlineData(45, false, new int[0])]
    public void Steps_run_from_the_head_down_and_stop_above_the_lead_when_the_chore_holds(int start, bool holds, int[] steps)
    {
        Assert.Equal(steps, ReminderPlan.StepsFor(start, holds));
        Assert.Equal(steps.Select(minutes => At("17:00").AddMinutes(-minutes)), ReminderPlan.Times(start, At("17:00"), holds));
    }

    [Fact]
    public void The_app_asks_while_the_plan_is_unchosen_and_previews_the_next_chore_ahead_of_its_reminders()
    {
        var snapshot = Snapshot(At("16:00"), Chore("dishes", "16:30", "play"), Chore("bins", "18:00")) with { ReminderPlan = ReminderPlan.Default };
        Assert.True(ReminderPlan.AsksHere(snapshot));
        Assert.False(ReminderPlan.AsksHere(snapshot with { ReminderPlan = ReminderPlan.Default.WithUsual(30) }));
        Assert.True(ReminderPlan.Holds(snapshot.Chores[0], Policy));
        Assert.False(ReminderPlan.Holds(snapshot.Chores[0], Policy with { DontBlock = true }));
        Assert.Equal(("bins", At("18:00"), false), ReminderPlan.PreviewChore(snapshot, 60) is var (chore, due, tomorrow) ? (chore.Id, due, tomorrow) : default);
        Assert.Equal(("dishes", At("16:30", 4), true), ReminderPlan.PreviewChore(snapshot, 120) is var (c, d, t) ? (c.Id, d, t) : default);
    }
}
