using Gates.Core;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Core;

public class WarningLadderTests
{
    [Fact]
    public void The_countdown_runs_to_the_close_or_to_a_spent_allowance_whichever_is_first()
    {
        Assert.Equal(new WarningCountdown("w1", At("17:00"), "play", 10), WarningLadder.Countdown(Policy, Status(At("16:50")), "play", At("16:50")));
        Assert.Equal(new WarningCountdown("2025-03-03/day/video", At("16:05"), "video", 5),
            WarningLadder.Countdown(Policy, Status(At("16:00"), ("video", 35)), "video", At("16:00")));
        Assert.Equal(new WarningCountdown("2025-03-03/day/__windowsTotal", At("16:52"), "windows", 2),
            WarningLadder.Countdown(Policy, Status(At("16:50"), ("__windowsTotal", 118)), "play", At("16:50")));
        Assert.Null(WarningLadder.Countdown(Policy, Status(At("16:30")), "play", At("16:30")));
        Assert.Null(WarningLadder.Countdown(Policy, Status(At("16:50")), "school", At("16:50")));
        Assert.Null(WarningLadder.Countdown(Policy, Status(At("18:50")), "play", At("18:50")));
    }

    [Fact]
    public void Steps_speak_at_the_named_minutes_and_notices_start_at_the_warning()
    {
        Assert.Equal([15, 10, 5, 2, 1, 0], WarningLadder.Minutes.Where(minutes => WarningLadder.Step(minutes, "play") is not null));
        Assert.Equal(new WarningStep(10, null, null), WarningLadder.Step(10, "play"));
        Assert.Equal(GatesCopy.WarningVoice(2, "play"), WarningLadder.Step(2, "play")!.Voice);
        Assert.Null(WarningLadder.Step(7, "play"));
        Assert.Equal(At("16:45"), WarningLadder.ScheduledNoticeAt(Policy, Status(At("16:00")), ProtectionMode.Active));
        Assert.Equal(At("07:45"), WarningLadder.ScheduledNoticeAt(Policy, Status(At("07:10")), ProtectionMode.Active));
        Assert.Null(WarningLadder.ScheduledNoticeAt(Policy, Status(At("18:00")), ProtectionMode.Active));
        Assert.Null(WarningLadder.ScheduledNoticeAt(Policy, Status(At("16:00")), ProtectionMode.ScreenTimeOff));
    }

    [Fact]
    public void The_chore_countdown_names_the_chores_that_hold_at_the_close()
    {
        ChoreOccurrence[] chores = [Chore("bins", "07:30", "school"), Chore("dishes", "08:00", "play"), Chore("cat", "08:00", "video"), Chore("bed", "08:00", "play") with { State = ChoreState.Done }];
        var warning = WarningLadder.ChoreCountdown(Policy, Status(At("07:50")), chores, At("07:50"))!;
        Assert.Equal(new WarningCountdown("chore/" + At("08:00").ToUnixTimeSeconds(), At("08:00"), "play", 10), warning.Countdown);
        Assert.Equal(["dishes"], warning.Chores.Select(chore => chore.Id));
        Assert.Equal(["play", "school"], warning.Groups);
        Assert.Null(WarningLadder.ChoreCountdown(Policy, Status(At("07:40")), chores, At("07:40")));
        Assert.Null(WarningLadder.ChoreCountdown(Policy with { DontBlock = true }, Status(At("07:50")), chores, At("07:50")));
        Assert.Equal(At("08:00"), WarningLadder.NextChoreHold(Policy, chores[0], At("07:10")));
        Assert.Null(WarningLadder.NextChoreHold(Policy, chores[2], At("07:10")));
    }

    [Theory]
    [InlineData("bedtime", 60, false, true)]
    [InlineData("free", 120, true, true)]
    [InlineData("free", 121, true, false)]
    public void Voice_is_quiet_at_bedtime_and_the_border_pulses_in_the_last_two_minutes(string zone, int seconds, bool speaks, bool pulses)
    {
        Assert.Equal((speaks, pulses), (WarningLadder.ShouldSpeak(Policy.Ladder, zone), WarningLadder.ShouldPulseBorder(Policy.Ladder, seconds)));
    }
}
