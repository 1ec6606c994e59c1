using Gates.Core;
using Gates.Desktop;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Desktop;

public class CountdownTests
{
    [Fact]
    public void A_budget_countdown_keeps_one_deadline_that_only_moves_earlier()
    {
        var clock = new CountdownClock();
        var now = At("16:00");
        var budget = new WarningCountdown("2025-03-03/day/video", now.AddHours(1), "video", 10);
        Assert.Equal(600, clock.Seconds(budget, now));
        Assert.Equal(570, clock.Seconds(budget, now.AddSeconds(30)));
        Assert.Equal(300, clock.Seconds(budget with { MinutesRemaining = 5 }, now.AddSeconds(30)));
        Assert.Equal(now.AddMinutes(5).AddSeconds(30), clock.Deadline(budget));
        Assert.Equal(budget.Identity, clock.ReceiptKey(budget));
    }

    [Fact]
    public void Any_other_countdown_runs_to_its_own_close_time()
    {
        var clock = new CountdownClock();
        var now = At("16:00");
        var window = new WarningCountdown("w1/video", At("16:45"), "video", 3);
        Assert.Equal(45 * 60, clock.Seconds(window, now));
        Assert.Equal(0, clock.Seconds(window, At("17:00")));
        Assert.Equal(At("16:45").ToUnixTimeSeconds().ToString(), clock.ReceiptKey(window));
    }

    [Theory]
    [InlineData(-5, "0:00", 0.0)]
    [InlineData(60, "1:00", 1.0)]
    [InlineData(605, "10:05", 5 / 60.0)]
    public void The_count_reads_m_ss_and_the_pill_fills_to_each_whole_minute(int seconds, string count, double fraction)
    {
        Assert.Equal(count, CountdownDisplay.Count(seconds));
        Assert.Equal(fraction, CountdownDisplay.SecondsFraction(seconds), 6);
    }

    [Fact]
    public void Each_warning_step_is_given_once_per_deadline()
    {
        var steps = new WarningStepTracker();
        Assert.Equal(15, steps.Next(At("17:00"), 15, "video")?.At);
        Assert.Null(steps.Next(At("17:00"), 15, "video"));
        Assert.Null(steps.Next(At("17:00"), 12, "video"));
        Assert.Equal(15, steps.Next(At("18:00"), 15, "video")?.At);
    }

    [Fact]
    public void A_heard_step_stays_heard_after_a_restart()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "warnings-heard.json");
        var step = new WarningStep(5, null, "Five minutes left.");
        Assert.True(new WarningAnnouncementHistory(path).Mark("1741017600", step));
        var restarted = new WarningAnnouncementHistory(path);
        Assert.False(restarted.Mark("1741017600", step));
        Assert.True(restarted.Mark("1741021200", step));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
