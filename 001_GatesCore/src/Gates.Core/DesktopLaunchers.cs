using System;
using System.Collections.Generic;
using System.Linq;

namespace Gates.Core;

/// <summary>
/// Counts crashes that happen before a window became ready and within its first minute; enough of them
/// within a short window mean the program should fail open.
/// </summary>
public static class DesktopStability
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan StartupLimit = TimeSpan.FromSeconds(60);
    public const int Stops = 3;

    public static bool IsStartFailure(TempoEnd end, bool reachedReady, TimeSpan? lifetime)
    {
        // A missing lifetime, a negative one (clock moved back) or one over 60 seconds never
        // counts; exactly 60 seconds still does.
        return end == TempoEnd.Crashed && !reachedReady && lifetime is { } value && value >= TimeSpan.Zero && value <= StartupLimit;
    }

    public static bool ShouldFailOpen(IReadOnlyList<DateTimeOffset> stops, DateTimeOffset now)
    {
        // Stamps later than now are ignored. Three stops at 1, 4 and 9 minutes ago mean fail open;
        // if the oldest is 11 minutes ago, they do not.
        return stops.Count(stop => now - stop <= Window && stop <= now) >= Stops;
    }

    public static (IReadOnlyList<DateTimeOffset> Stops, bool FailOpen) Record(
        IReadOnlyList<DateTimeOffset> failures, TempoEnd end, bool reachedReady, TimeSpan? lifetime, DateTimeOffset now)
    {
        // Any other end leaves the list as it is and never reports fail open, even when the list
        // already holds three recent stops.
        if (!IsStartFailure(end, reachedReady, lifetime)) return (failures, false);
        var recent = failures.Append(now).ToArray();
        return (recent, ShouldFailOpen(recent, now));
    }

    public static IReadOnlyList<DateTimeOffset> Recent(IEnumerable<DateTimeOffset> stops, DateTimeOffset now) =>
        stops.Where(stop => now - stop <= Window).TakeLast(Stops * 2).ToArray();
}

/// <summary>Classifies how a desktop window, a browser wrapper, or the background service ended.</summary>
public static class TempoEnds
{
    public const string Desktop = "desktop";
    public const string DesktopQuit = "desktopQuit";
    public const string DesktopRestart = "desktopRestart";
    public const string BrowserHost = "browserHost";

    public const uint TerminatedExitCode = 1;
    public const uint AlreadyRunningExitCode = 0x11;

    /// <summary>Exit codes at or above 0xC0000000, the NT error statuses.</summary>
    public static bool IsCrashCode(uint exitCode) => exitCode >= 0xC0000000;

    /// <summary>Updates, ended sessions and a second instance are expected; otherwise a restart, a quit, a crash, or a plain close.</summary>
    public static TempoEnd ClassifyDesktop(bool updating, bool sessionActive, bool quitAnnounced,
        bool sessionEndingAnnounced, uint? exitCode, bool restartAnnounced = false)
    {
        // The expected cases are checked first, so the already-running code or an ending session
        // is never counted as a crash or a quit.
        if (updating || !sessionActive || sessionEndingAnnounced || exitCode == AlreadyRunningExitCode)
            return TempoEnd.Expected;
        // A restart announcement wins over a quit, and either one wins over a crash code.
        return restartAnnounced ? TempoEnd.Restart : quitAnnounced ? TempoEnd.Quit
             : exitCode is { } code && IsCrashCode(code) ? TempoEnd.Crashed : TempoEnd.Closed;
    }

    public static string DesktopDetail(TempoEnd end) =>
        end == TempoEnd.Quit ? DesktopQuit : end == TempoEnd.Restart ? DesktopRestart : Desktop;

    /// <summary>
    /// An update, a browser that is no longer running, or a missing or zero exit code is expected;
    /// a crash code counts as a crash and any other code as a close.
    /// </summary>
    public static TempoEnd ClassifyBrowserHost(bool updating, bool browserRunning, uint? exitCode) =>
        updating || !browserRunning || exitCode is null or 0 ? TempoEnd.Expected
        : IsCrashCode(exitCode.Value) ? TempoEnd.Crashed : TempoEnd.Closed;

    /// <summary>
    /// A service that was running in the same boot and the same build counts as closed; anything else is expected.
    /// </summary>
    public static TempoEnd ClassifyService(bool previousRunning, bool sameBoot, bool sameBuild) =>
        previousRunning && sameBoot && sameBuild ? TempoEnd.Closed : TempoEnd.Expected;

    /// <summary>One report per interval, so a failure that repeats is reported only the first time.</summary>
    public static readonly TimeSpan ReportSpacing = TimeSpan.FromMinutes(10);

    public static bool ShouldReport(DateTimeOffset? lastReported, DateTimeOffset now)
    {
        // A last report later than now allows a report, so a clock moved back cannot block
        // reports.
        return lastReported is not { } last || now - last >= ReportSpacing || last > now;
    }
}

/// <summary>
/// When a missing window gets a new one in its place: after a short grace period, with launches spaced
/// further apart after repeated start failures.
/// </summary>
public static class DesktopRelaunch
{
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan FirstSpacing = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan LongestSpacing = TimeSpan.FromMinutes(5);

    /// <summary>Starts at <see cref="FirstSpacing"/>, doubles after each recent start failure, and stops at <see cref="LongestSpacing"/>.</summary>
    public static TimeSpan Spacing(int recentStartFailures)
    {
        var spacing = FirstSpacing;
        // With 0 failures this gives 5 s, with 1 gives 10 s, with 3 gives 40 s, and with 6 gives
        // 320 s, capped to 300 s. The loop stops at the cap, so large counts cannot overflow. A
        // negative count gives 5 s.
        for (var failures = 0; failures < recentStartFailures && spacing < LongestSpacing; failures++)
            spacing += spacing;
        return spacing < LongestSpacing ? spacing : LongestSpacing;
    }

    /// <summary>
    /// A last launch later than now does not hold the launch back. The grace check includes exactly
    /// 3 seconds.
    /// </summary>
    public static bool ShouldLaunch(bool paired, bool held, TimeSpan missingFor, DateTimeOffset? lastLaunch, int recentStartFailures, DateTimeOffset now) =>
        paired && !held && missingFor >= Grace &&
        (lastLaunch is not { } last || last > now || now - last >= Spacing(recentStartFailures));
}

/// <summary>Minutes of screen time for one device.</summary>
public sealed record ScreenTimeDevice(string Name, int Minutes, bool ThisDevice);
