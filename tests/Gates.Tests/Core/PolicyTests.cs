using System.Text.Json;
using Gates.Core;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Core;

public class PolicyTests
{
    [Fact]
    public void Parse_reads_windows_postures_grants_limits_and_settings()
    {
        var policy = Policy;
        Assert.Equal(["w0", "w1a", "w1", "w2", "w4", "w3"], policy.Windows.Select(window => window.Id));
        var (morning, free, pause) = (policy.Windows[0], policy.Windows[2], policy.Windows[4]);
        Assert.Equal(Posture.Open, free.Postures["PLAY"]);
        Assert.Equal(Posture.Counted, free.Postures["video"]);
        Assert.Equal(Posture.Shut, free.Postures["other"]);
        Assert.Null(free.ChoreWillHold);
        Assert.Equal(GateMode.Countdown, free.GateMode);
        Assert.Equal((GateReason?)GateReason.Chores, morning.PolicyGateReason);
        Assert.Equal(GateMode.Checklist, morning.GateMode);
        Assert.Equal(["play", "school"], morning.ChoreWillHold!);
        Assert.True(morning.UnderlyingPostures!["play"].IsOpen);
        Assert.Equal((GrantKind.PauseAll, GrantPhase.Effect, "g1"), (pause.GrantKind!.Value, pause.GrantPhase!.Value, pause.GrantId));
        Assert.Null(pause.PolicyGateReason);
        Assert.Equal([15, 10, 5, 2, 1, 0], policy.Ladder.Minutes);
        Assert.Equal((2, 5, 3, 1, 60, true), (policy.SnoozesPerDay, policy.SnoozeLengthMinutes, policy.SnoozesPerWeek, policy.SnoozeResetWeekday, policy.SnoozeEligibilitySeconds, policy.SafetyReleaseAllowed));
        Assert.Equal(40, policy.Limit("2025-03-03", "video")!.Total);
        Assert.Null(policy.Limit("2025-03-03", "bad"));
        Assert.True(policy.DayLimits["2025-03-04"]["play"].NoLimit);
        Assert.Equal(120, policy.DeviceDayLimits["2025-03-03"]["windows"].Total);
        Assert.Equal("video", policy.Pool("social"));
        Assert.Equal(["games.example.com"], policy.WebsiteControls.BlockedDomains);
        Assert.Equal(("Lights out", ""), (policy.LockScreenMessage(GateReason.DeviceLocked), policy.LockScreenMessage(GateReason.GroupBudget)));
        Assert.Equal("r1", Assert.Single(policy.ReminderWindows!).Id);
    }

    [Theory]
    [InlineData("\"kidID\": \"kid-1\"", "\"kidID\": \"\"")]
    [InlineData("\"snoozeResetWeekday\": \"monday\"", "\"snoozeResetWeekday\": \"someday\"")]
    [InlineData("\"ladder\"", "\"steps\"")]
    public void Parse_rejects_a_missing_or_invalid_field(string field, string replacement)
    {
        var error = Record.Exception(() => CompiledPolicyParser.Parse(Json.Replace(field, replacement)));
        Assert.True(error is JsonException or KeyNotFoundException, error?.ToString());
    }

    [Theory]
    [InlineData("16:00", "play", "", 0, GateReason.None, "none")]
    [InlineData("16:00", "video", "video", 40, GateReason.GroupBudget, "video")]
    [InlineData("16:00", "video", "video", 39, GateReason.None, "none")]
    [InlineData("16:00", "social", "video", 40, GateReason.GroupSchedule, "social")]
    [InlineData("16:00", "play", "__windowsTotal", 120, GateReason.GroupBudget, "windows")]
    [InlineData("16:00", "essentials", "__windowsTotal", 120, GateReason.None, "none")]
    [InlineData("18:00", "play", "", 0, GateReason.DeviceLocked, "device")]
    [InlineData("19:30", "essentials", "", 0, GateReason.DeviceLocked, "device")]
    [InlineData("16:00", "banned", "", 0, GateReason.Banned, "banned")]
    [InlineData("16:00", "school", "", 0, GateReason.GroupSchedule, "school")]
    [InlineData("16:00", "tempo", "", 0, GateReason.None, "none")]
    [InlineData("12:00", "play", "", 0, GateReason.OutsidePolicy, "device")]
    [InlineData("07:30", "play", "", 0, GateReason.Chores, "chores")]
    [InlineData("07:30", "school", "", 0, GateReason.None, "none")]
    public void Evaluate_judges_a_group_from_the_parsed_policy(string time, string cluster, string pool, int used, GateReason reason, string scope)
    {
        var decision = PolicyEvaluator.Evaluate(Status(At(time), (pool, used)), cluster, At(time), ProtectionMode.Active, Policy);
        Assert.Equal((reason, scope), (decision.Reason, decision.Scope));
    }

    [Fact]
    public void Evaluate_opens_everything_off_protection_or_in_a_safety_release_and_names_the_next_opening()
    {
        var status = Status(At("18:00"));
        Assert.Same(GateDecision.Open, PolicyEvaluator.Evaluate(status, "play", At("18:00"), ProtectionMode.TestingDisabled, Policy));
        Assert.Same(GateDecision.Open, PolicyEvaluator.Evaluate(status, "play", At("18:00"), ProtectionMode.Active, Policy, At("18:05")));
        var closed = PolicyEvaluator.Evaluate(Status(At("12:00")), "play", At("12:00"), ProtectionMode.Active, Policy);
        Assert.Equal(At("14:00"), closed.OpensAt);
        Assert.Equal(new Unlock(UnlockState.OpensAt, At("14:00"), "free", "Free time", "today", 120), closed.Opening);
        Assert.Equal(new Unlock(UnlockState.OpensAt, At("15:00", 4), "free", "Free time", "tomorrow", 20),
            UnlockTime.Next(Policy, "video", At("16:00"), Used(("video", 40))));
        Assert.Equal(new Unlock(UnlockState.Available, Minutes: 15), UnlockTime.Next(Policy, "video", At("16:00"), Used(("video", 25))));
        Assert.Same(Unlock.Never, UnlockTime.Next(Policy, "banned", At("16:00")));
        Assert.Null(Policy.NextOpening("play", At("16:00")));
    }

    [Fact]
    public void Checklist_gate_holds_the_whole_device_while_an_overdue_chore_holds()
    {
        var held = Snapshot(At("07:30"), Chore("dishes", "07:10", "play"));
        Assert.Equal((GateReason.Chores, "device"), (PolicyEvaluator.Evaluate(held, "school", ProtectionMode.Active) is var d ? (d.Reason, d.Scope) : default));
        Assert.Equal(GateReason.None, PolicyEvaluator.Evaluate(held, "tempo", ProtectionMode.Active).Reason);
        Assert.Null(PolicyEvaluator.ChecklistGate(held, ProtectionMode.Active, At("07:40")));
        Assert.Null(PolicyEvaluator.ChecklistGate(Snapshot(At("07:30"), Chore("dishes", "07:10")), ProtectionMode.Active));
        Assert.Null(PolicyEvaluator.ChecklistGate(Snapshot(At("07:30"), Chore("dishes", "07:40", "play")), ProtectionMode.Active));
    }

    [Fact]
    public void More_time_can_be_requested_only_with_no_snoozes_left_and_a_snooze_opportunity()
    {
        var spent = Status(At("16:50")) with { SnoozesUsed = 2 };
        Assert.True(PolicyEvaluator.CanRequestSnooze(spent, "play", At("16:50"), Policy));
        Assert.False(PolicyEvaluator.CanRequestSnooze(Status(At("16:50")), "play", At("16:50"), Policy));
        Assert.False(PolicyEvaluator.CanRequestSnooze(spent, "play", At("16:30"), Policy));
        Assert.False(PolicyEvaluator.CanRequestSnooze(spent, "banned", At("16:50"), Policy));
        Assert.False(PolicyEvaluator.CanRequestSnooze(spent, "play", At("16:50"), Policy with { DontBlock = true }));
    }

    [Fact]
    public void Minutes_left_take_the_lower_of_the_group_and_device_allowances()
    {
        var free = Policy.ActiveWindow(At("16:00"))!;
        var tuesday = Policy.ActiveWindow(At("16:00", 4))!;
        Assert.Equal(15, Policy.MinutesLeft(free, "video", Used(("video", 25))));
        Assert.Equal(0, Policy.MinutesLeft(free, "video", Used(("video", 99))));
        Assert.Null(Policy.MinutesLeft(free, "play", null));
        Assert.Null(Policy.MinutesLeft(tuesday, "play", null));
        Assert.Equal(20, Policy.DeviceMinutesLeft(free, "play", Used(("__windowsTotal", 100))));
        Assert.Null(Policy.DeviceMinutesLeft(free, "essentials", null));
        Assert.Null(Policy.DeviceMinutesLeft(tuesday, "play", null));
        Assert.Equal(10, Policy.EffectiveMinutesLeft(free, "video", Used(("video", 25), ("__windowsTotal", 110))));
        Assert.Equal(14, Policy.EffectiveMinutesLeft(free, "video", Used(("video", 26), ("__windowsTotal", 50))));
    }

    [Fact]
    public void A_counted_group_on_a_day_without_a_limit_entry_has_no_limit()
    {
        // "Null when ... the day has no limit"; "Days past the planning horizon may be absent".
        Assert.Null(Policy.MinutesLeft(Policy.ActiveWindow(At("16:00"))!, "create", null));
        Assert.Equal(GateReason.None, PolicyEvaluator.Evaluate(Status(At("16:00")), "create", At("16:00"), ProtectionMode.Active, Policy).Reason);
    }

    [Fact]
    public void Daily_windows_join_adjoining_windows_of_one_period_and_skip_grants()
    {
        var daily = Policy.DailyWindows("2025-03-03");
        Assert.Equal([("w0", "07:00", "08:00"), ("w1a", "14:00", "17:00"), ("w2", "17:00", "19:00")],
            daily.Select(window => (window.Id, window.Start.ToString("HH:mm"), window.End.ToString("HH:mm"))));
        Assert.Equal(At("17:00"), Policy.CurrentDisplayWindow(At("14:30"))!.End);
        Assert.Equal("w2", Policy.NextDisplayWindow(At("14:30"))!.Id);
        Assert.Equal("w1a", Policy.NextDisplayWindow(At("12:00"))!.Id);
        Assert.Same(Policy, Policy.ForReminders());
        var reminders = (Policy with { DontBlock = true }).ForReminders();
        Assert.Equal(("r1", false, null), (Assert.Single(reminders.Windows).Id, reminders.DontBlock, reminders.ReminderWindows));
    }
}
