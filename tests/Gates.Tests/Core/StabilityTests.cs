using System.Globalization;
using Gates.Core;

namespace Gates.Tests.Core;

public class StabilityTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.Parse("2025-03-03T10:00:00Z", CultureInfo.InvariantCulture);

    [Fact]
    public void Three_start_crashes_within_ten_minutes_fail_open()
    {
        DateTimeOffset[] earlier = [Now.AddMinutes(-9), Now.AddMinutes(-2)];
        var (stops, failOpen) = DesktopStability.Record(earlier, TempoEnd.Crashed, false, TimeSpan.FromSeconds(10), Now);
        Assert.Equal([.. earlier, Now], stops);
        Assert.True(failOpen);
        Assert.False(DesktopStability.Record([Now.AddMinutes(-11), Now.AddMinutes(-2)], TempoEnd.Crashed, false, TimeSpan.FromSeconds(10), Now).FailOpen);
        Assert.False(DesktopStability.ShouldFailOpen([Now.AddMinutes(-1), Now, Now.AddMinutes(1)], Now));
        Assert.Equal(6, DesktopStability.Recent(Enumerable.Range(0, 9).Select(minutes => Now.AddMinutes(-minutes)).Append(Now.AddMinutes(-11)), Now).Count);
    }

    [Theory]
    [InlineData(TempoEnd.Crashed, false, 60, true)]
    [InlineData(TempoEnd.Closed, false, 10, false)]
    [InlineData(TempoEnd.Crashed, true, 10, false)]
    [InlineData(TempoEnd.Crashed, false, 61, false)]
    [InlineData(TempoEnd.Crashed, false, -1, false)]
    [InlineData(TempoEnd.Crashed, false, null, false)]
    public void Only_a_crash_before_ready_in_the_first_minute_is_a_start_failure(TempoEnd end, bool ready, int? seconds, bool failure)
    {
        var (stops, _) = DesktopStability.Record([], end, ready, seconds is { } value ? TimeSpan.FromSeconds(value) : null, Now);
        Assert.Equal(failure, stops.Count == 1);
    }

    [Theory]
    [InlineData(true, true, false, false, 5u, false, TempoEnd.Expected)]
    [InlineData(false, false, false, false, 5u, false, TempoEnd.Expected)]
    [InlineData(false, true, true, true, 5u, true, TempoEnd.Expected)]
    [InlineData(false, true, false, false, 0x11u, false, TempoEnd.Expected)]
    [InlineData(false, true, true, false, 0xC0000005u, true, TempoEnd.Restart)]
    [InlineData(false, true, true, false, 0xC0000005u, false, TempoEnd.Quit)]
    [InlineData(false, true, false, false, 0xC0000005u, false, TempoEnd.Crashed)]
    [InlineData(false, true, false, false, 1u, false, TempoEnd.Closed)]
    [InlineData(false, true, false, false, null, false, TempoEnd.Closed)]
    public void A_desktop_end_is_classified(bool updating, bool session, bool quit, bool sessionEnding, uint? exit, bool restart, TempoEnd end)
    {
        Assert.Equal(end, TempoEnds.ClassifyDesktop(updating, session, quit, sessionEnding, exit, restart));
    }

    [Fact]
    public void Browser_and_service_ends_are_classified_and_reported_once_per_interval()
    {
        Assert.Equal([TempoEnd.Expected, TempoEnd.Expected, TempoEnd.Expected, TempoEnd.Crashed, TempoEnd.Closed],
            new (bool, bool, uint?)[] { (true, true, 5), (false, false, 5), (false, true, 0), (false, true, 0xC0000409), (false, true, 1) }
                .Select(item => TempoEnds.ClassifyBrowserHost(item.Item1, item.Item2, item.Item3)));
        Assert.Equal((TempoEnd.Closed, TempoEnd.Expected), (TempoEnds.ClassifyService(true, true, true), TempoEnds.ClassifyService(true, true, false)));
        Assert.Equal(["desktopQuit", "desktopRestart", "desktop"], new[] { TempoEnd.Quit, TempoEnd.Restart, TempoEnd.Crashed }.Select(TempoEnds.DesktopDetail));
        Assert.Equal([true, false, true, true], new DateTimeOffset?[] { null, Now.AddMinutes(-9), Now.AddMinutes(-10), Now.AddMinutes(1) }
            .Select(last => TempoEnds.ShouldReport(last, Now)));
    }

    [Theory]
    [InlineData(0, 5)]
    [InlineData(2, 20)]
    [InlineData(6, 300)]
    public void Relaunches_space_out_after_start_failures(int failures, int seconds)
    {
        Assert.Equal(TimeSpan.FromSeconds(seconds), DesktopRelaunch.Spacing(failures));
        Assert.False(DesktopRelaunch.ShouldLaunch(true, false, TimeSpan.FromSeconds(3), Now.AddSeconds(1 - seconds), failures, Now));
        Assert.True(DesktopRelaunch.ShouldLaunch(true, false, TimeSpan.FromSeconds(3), Now.AddSeconds(-seconds), failures, Now));
    }

    [Fact]
    public void A_missing_window_is_relaunched_only_when_paired_unheld_and_past_grace()
    {
        Assert.Equal([true, false, false, false, true], new[] { (true, false, 3, (DateTimeOffset?)null), (false, false, 3, null), (true, true, 3, null), (true, false, 2, null), (true, false, 3, Now.AddMinutes(1)) }
            .Select(item => DesktopRelaunch.ShouldLaunch(item.Item1, item.Item2, TimeSpan.FromSeconds(item.Item3), item.Item4, 0, Now)));
    }

    [Fact]
    public void One_safety_release_a_day_runs_a_quarter_hour()
    {
        var yesterday = new SafetyReleaseState("2025-03-02", 1, null);
        Assert.True(SafetyRelease.CanStart(yesterday, "2025-03-03", Now));
        Assert.False(SafetyRelease.CanStart(yesterday, "2025-03-03", Now, allowed: false));
        var started = SafetyRelease.Start(yesterday, "2025-03-03", Now);
        Assert.Equal(new SafetyReleaseState("2025-03-03", 1, Now.AddMinutes(15)), started);
        Assert.Equal((0, true), (SafetyRelease.RemainingToday(started, "2025-03-03"), SafetyRelease.IsRunning(started, Now.AddMinutes(14))));
        var ended = SafetyRelease.End(started);
        Assert.False(SafetyRelease.CanStart(ended, "2025-03-03", Now) || SafetyRelease.IsRunning(ended, Now));
        Assert.Equal(2, SafetyRelease.Start(ended, "2025-03-03", Now).UsedToday);
        Assert.True(SafetyRelease.CanStart(ended, "2025-03-04", Now));
    }
}
