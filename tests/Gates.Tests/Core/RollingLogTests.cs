using System.Globalization;
using Gates.Core;

namespace Gates.Tests.Core;

public class RollingLogTests
{
    static DateTimeOffset At(string time) => DateTimeOffset.Parse($"2025-03-03T{time}Z", CultureInfo.InvariantCulture);

    static void InFolder(Action<string> test)
    {
        var folder = Directory.CreateTempSubdirectory();
        try { test(folder.FullName); }
        finally { folder.Delete(true); }
    }

    [Fact]
    public void Lines_are_written_plainly_counted_when_repeated_and_read_back() => InFolder(folder =>
    {
        var now = At("10:00:00");
        var log = new RollingLog(folder, "desktop", clock: () => now);
        var error = log.Write(LogSeverity.Error, "Pipe/Client", "Could not\nconnect\u0007", "line1\r\nline2\n");
        Assert.Equal(new LogEntry(now, LogSeverity.Error, "Pipe.Client", "Could not connect", "line1\nline2"), error);
        now = At("10:01:00");
        Assert.Null(log.Write(log.Prepare(LogSeverity.Error, "Pipe/Client", "Could not connect")));
        now = At("10:06:00");
        log.Write(LogSeverity.Error, "Pipe/Client", "Could not connect", "line1\nline2");
        log.Write(LogSeverity.Warning, "", "Slow");
        File.WriteAllText(Path.Combine(folder, "service.log"), "noise\n    orphan detail\r\n2025-03-03T10:03:00.000Z CRIT  Service: Stopped\r\n    why\r\n");

        Assert.Equal(
            [error!, new(At("10:03:00"), LogSeverity.Critical, "Service", "Stopped", "why"),
             new(At("10:06:00"), LogSeverity.Information, "Pipe.Client", "The line before repeated 1 more time."), error! with { At = At("10:06:00") },
             new(At("10:06:00"), LogSeverity.Warning, "Time Gates", "Slow")],
            RollingLog.ReadDirectory(folder));
    });

    [Fact]
    public void A_full_log_rolls_and_the_oldest_file_goes() => InFolder(folder =>
    {
        var now = At("10:00:00");
        var log = new RollingLog(folder, "desktop", maxFileBytes: 0, maxFiles: 2, clock: () => now);
        foreach (var message in new[] { "a", "b", "c" })
        {
            now = now.AddMinutes(1);
            log.Write(LogSeverity.Information, "S", new string(message[0], 600));
        }

        Assert.Equal([Path.Combine(folder, "desktop.1.log"), log.CurrentPath], log.Files());
        Assert.Equal("bc", string.Concat(RollingLog.ReadDirectory(folder).Select(entry => entry.Message[0])));
    });

    [Fact]
    public void An_excerpt_keeps_the_newest_whole_lines_that_fit()
    {
        LogEntry[] entries = [new(At("10:02:00"), LogSeverity.Critical, "S", "c"), new(At("10:00:00"), LogSeverity.Information, "S", "a"), new(At("10:01:00"), LogSeverity.Error, "S", "b")];
        string Line(string time, string level, string message) => $"2025-03-03T{time}.000Z {level} S: {message}\n";

        Assert.Equal(Line("10:01:00", "ERROR", "b") + Line("10:02:00", "CRIT ", "c"), RollingLog.Excerpt(entries, null, errorsOnly: true, 1000));
        Assert.Equal(Line("10:01:00", "ERROR", "b") + Line("10:02:00", "CRIT ", "c"), RollingLog.Excerpt(entries, At("10:01:00"), errorsOnly: false, 1000));
        Assert.Equal("[earlier lines omitted]\n" + Line("10:02:00", "CRIT ", "c"), RollingLog.Excerpt(entries, null, errorsOnly: false, 60));
        Assert.Equal("[earlier lines omitted]\n", RollingLog.Excerpt(entries, null, errorsOnly: false, 59));
        Assert.Equal("", RollingLog.Excerpt(entries, null, errorsOnly: false, 10));
        Assert.Equal(["a", "b", "c"], RollingLog.Merge(entries[..1], entries[1..]).Select(entry => entry.Message));
    }
}
