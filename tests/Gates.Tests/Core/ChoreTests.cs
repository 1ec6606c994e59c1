using Gates.Core;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Core;

public class ChoreTests
{
    [Fact]
    public void Sections_split_last_night_due_now_later_and_skipped()
    {
        ChoreOccurrence[] chores =
        [
            Chore("late", "07:30") with { FromLastNight = true, NeedsPhoto = true },
            Chore("skip", "07:00") with { FromLastNight = true, State = ChoreState.Excused },
            Chore("over", "15:30"), Chore("again", "18:00") with { State = ChoreState.Reopened },
            Chore("done", "15:00") with { State = ChoreState.Done },
            Chore("next", "17:00"), Chore("after", "18:30"), Chore("last", "19:00"),
        ];
        var sections = DashboardChores.For(chores, At("16:00"));
        Assert.Equal([["late"], ["over", "again"], ["next"], ["skip"]],
            new[] { sections.FromLastNight, sections.DueNow, sections.Later, sections.ExcusedFromLastNight }.Select(list => list.Select(chore => chore.Id)));
        Assert.Equal((2, "over"), (sections.MoreLater, sections.Primary!.Id));
        var clear = DashboardChores.For(chores[5..], At("16:00"));
        Assert.Equal((true, 2, 1), (clear.NothingDue, clear.Later.Count, clear.MoreLater));
        Assert.Single(DashboardChores.For(chores[5..], At("16:00"), tight: true).Later);
    }

    [Fact]
    public void The_gate_names_one_chore_and_keeps_a_done_trail()
    {
        var snapshot = Snapshot(At("07:30"), Chore("bins", "07:20", "school"), Chore("dishes", "07:10", "play"), Chore("free", "07:05"));
        Assert.Equal("dishes", ChoreGate.Nameable(snapshot, "school", checklist: true)!.Id);
        Assert.Equal("bins", ChoreGate.Nameable(snapshot, "school", checklist: false)!.Id);
        Assert.Null(ChoreGate.Nameable(snapshot with { Current = Status(At("16:00")) with { Window = snapshot.Current.Window! with { UnderlyingPostures = null } } }, "school", false));
        var done = ChoreGate.DoneToday([Chore("a", "07:00") with { State = ChoreState.Done, DoneAt = At("09:00") }, Chore("b", "08:00") with { State = ChoreState.Excused }, Chore("c", "10:00")]);
        Assert.Equal(["a", "b"], done.Select(chore => chore.Id));
        Assert.Equal((4, 3, 1), (ChoreGate.DoneTodayCap(0), ChoreGate.DoneTodayCap(3), ChoreGate.DoneTodayCap(9)));
        Assert.Equal((true, false, true, false), (ChoreHold.Holds("play"), ChoreHold.Holds("school"), ChoreHold.MayHold("school"), ChoreHold.MayHold("create")));
    }

    [Fact]
    public void The_reopen_watch_announces_a_chore_turning_outstanding_again_once()
    {
        var watch = new ChoreReopenWatch();
        var chore = Chore("dishes", "07:00") with { DateKey = "2025-03-03" };
        Assert.Empty(watch.Update([chore], At("08:00")));
        Assert.Empty(watch.Update([chore with { State = ChoreState.Done }], At("08:01")));
        Assert.Equal([chore], watch.Update([chore], At("08:02")));
        Assert.Empty(watch.Update([chore], At("08:03")));
        var marked = chore with { ReopenedAt = At("08:00") };
        Assert.Equal([marked], new ChoreReopenWatch().Update([marked], At("08:14")));
        Assert.Empty(new ChoreReopenWatch().Update([marked], At("08:15")));
    }

    [Fact]
    public void Checking_off_the_last_holding_chore_lifts_the_chore_gate()
    {
        var snapshot = Snapshot(At("07:30"), Chore("photo", "07:10", "play") with { NeedsPhoto = true }, Chore("dishes", "07:20", "school"));
        Assert.Equal(["photo", "dishes"], snapshot.OverdueChores(At("07:30")).Select(chore => chore.Id));
        Assert.Same(snapshot, snapshot.WithChoreDone("photo", null!, At("07:31")));
        Assert.Same(snapshot, snapshot.WithChoreDone("dishes", "2025-03-02", At("07:31")));
        var one = snapshot with { Chores = [snapshot.Chores[1]] };
        var done = one.WithChoreDone("dishes", null!, At("07:31"));
        Assert.Equal((ChoreState.Done, At("07:31")), (done.Chores[0].State, done.Chores[0].DoneAt!.Value));
        var morning = done.Policy.Windows[0];
        Assert.Equal((Posture.Open, null, GateMode.Apps, null), (morning.Postures["play"], morning.PolicyGateReason, morning.GateMode, morning.ChoreWillHold));
        Assert.Empty(morning.ShutClusters);
        Assert.Equal(GateReason.None, PolicyEvaluator.Evaluate(done.At(At("07:32")), "play", ProtectionMode.Active).Reason);
        Assert.Same(snapshot, snapshot.WithChoreHoldsLifted());
    }

    [Fact]
    public void The_snapshot_moves_forward_and_finds_the_current_request()
    {
        var snapshot = Snapshot(At("16:00")) with { MinutesUsedToday = Used(("video", 5)) };
        var later = snapshot.At(At("18:00"));
        Assert.Equal(("w2", At("18:00"), 5), (later.Current.Window!.Id, later.ServerTime, later.Current.MinutesUsedToday["video"]));
        Assert.Empty(snapshot.At(At("16:00", 4)).Current.MinutesUsedToday);
        AccessRequest Asked(string time) => new(AccessRequestState.Pending, At(time), At(time).AddMinutes(10), At(time));
        var asked = snapshot with { Requests = [Asked("13:00"), Asked("15:30"), Asked("14:30")] };
        Assert.Equal(At("15:30"), asked.CurrentRequest()!.ActivityAt);
        Assert.Null((asked with { Requests = [Asked("13:00")] }).CurrentRequest());
    }
}
