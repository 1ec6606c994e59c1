using Gates.Core;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Core;

public class SnoozeTests
{
    static readonly SnoozeCloseContext FreeTimeClose = new("schedule", At("17:00"), "w1", "free", null);

    [Fact]
    public void A_snooze_request_pushes_back_the_close_in_warning()
    {
        var snapshot = Snapshot(At("16:50"));
        Assert.Equal(FreeTimeClose, SnoozeRules.Opportunity(snapshot.Current, "play", At("16:50"), Policy));
        Assert.Equal(["play", "video", "create"], SnoozeRules.Scope(FreeTimeClose, snapshot.Current, Policy, At("16:50")));
        var request = SnoozeRequests.Create(snapshot, "play");
        Assert.StartsWith("request_", (string)request["id"]!);
        Assert.Equal(("kid-1", "pc-1", "snooze", "pending", "free", "play", 0),
            (request["kidID"], request["deviceID"], request["kind"], request["state"], request["zone"], request["cluster"], request["snoozesUsedToday"]));
        Assert.Equal(FreeTimeClose with { Cluster = "play" }, request["closeContext"]);
        Assert.Throws<InvalidOperationException>(() => SnoozeRequests.Create(Snapshot(At("16:30")), "play"));
    }

    [Fact]
    public void No_opportunity_before_the_warning_for_a_shut_group_while_snoozed_or_once_the_close_was_snoozed()
    {
        var status = Status(At("16:50"));
        var use = new SnoozeUse(At("16:46"), At("16:51"), FreeTimeClose);
        Assert.Null(SnoozeRules.Opportunity(Status(At("16:30")), "play", At("16:30"), Policy));
        Assert.Null(SnoozeRules.Opportunity(status, "school", At("16:50"), Policy));
        Assert.Null(SnoozeRules.Opportunity(status with { ActiveSnoozes = [use] }, "play", At("16:50"), Policy));
        Assert.Null(SnoozeRules.Opportunity(status with { LocalSnoozeHistory = [use with { Until = At("17:00") }] }, "play", At("16:52"), Policy));
        Assert.Null(SnoozeRules.Opportunity(status with { SnoozeWeek = new([use], 2) }, "play", At("16:50"), Policy));
        Assert.Null(SnoozeRules.Opportunity(status, "play", At("16:50"), Policy with { DontBlock = true }));
        Assert.Equal(FreeTimeClose, SnoozeRules.Opportunity(status with { LocalSnoozeHistory = [use] }, null, At("16:52"), Policy));
    }

    [Fact]
    public void A_close_stays_eligible_during_its_warning_and_for_the_eligibility_seconds_after_it()
    {
        Assert.False(SnoozeRules.Eligible(FreeTimeClose, At("16:44"), Policy));
        Assert.True(SnoozeRules.Eligible(FreeTimeClose, At("16:45"), Policy));
        Assert.True(SnoozeRules.Eligible(FreeTimeClose, At("17:00").AddSeconds(59), Policy));
        Assert.False(SnoozeRules.Eligible(FreeTimeClose, At("17:01"), Policy));
    }

    [Fact]
    public void An_active_snooze_carries_the_source_postures_past_the_close_until_it_ends()
    {
        var snoozed = Status(At("17:03")) with { ActiveSnooze = new(new SnoozeUse(At("16:55"), At("17:05"), FreeTimeClose)) };
        var carried = SnoozeRules.Continuation(snoozed, At("17:03"), Policy)!;
        Assert.Equal(("w2", false, Posture.Open), (carried.Id, carried.DeviceLocked, carried.Postures["play"]));
        Assert.Equal(["school", "other"], carried.ShutClusters);
        Assert.True(SnoozeRules.Restores(snoozed, "play", At("17:03"), Policy));
        Assert.Equal(GateReason.None, PolicyEvaluator.Evaluate(snoozed, "play", At("17:03"), ProtectionMode.Active, Policy).Reason);
        Assert.Equal(GateReason.GroupSchedule, PolicyEvaluator.Evaluate(snoozed, "school", At("17:03"), ProtectionMode.Active, Policy).Reason);
        Assert.Null(SnoozeRules.Continuation(snoozed with { Window = Policy.ActiveWindow(At("17:06")) }, At("17:06"), Policy));
        Assert.Equal(GateReason.DeviceLocked, PolicyEvaluator.Evaluate(Status(At("17:06")) with { ActiveSnooze = snoozed.ActiveSnooze }, "play", At("17:06"), ProtectionMode.Active, Policy).Reason);
    }
}
