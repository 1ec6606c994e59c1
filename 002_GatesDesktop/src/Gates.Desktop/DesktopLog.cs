using System.IO;
using Gates.Core;

namespace Gates.Desktop;

// The desktop's own log, rolled under the local application data folder.
internal static class DesktopLog
{
    // One log for the whole desktop. Its files are named "desktop-…" — distinct from a
    // service's, so two writers never rotate the same file.
    private static readonly RollingLog Log = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gates", "logs"),
        "desktop", 512 * 1024, 2);

    public static void Information(string source, string message) => Write(LogSeverity.Information, source, message);

    public static void Warning(string source, string message, Exception? error = null) => Write(LogSeverity.Warning, source, message, error);

    public static void Error(string source, string message, Exception? error = null) => Write(LogSeverity.Error, source, message, error);

    // Logging never throws into the feature.
    public static void Write(LogSeverity severity, string source, string message, Exception? error = null)
    {
        try
        {
            // Only the first 12 stack-trace lines are kept, so a 40-line trace is logged as the
            // type, the message and 12 frames.
            Log.Write(severity, source, message,
                error is null ? null : $"{error.GetType().FullName}: {error.Message}\n{string.Join('\n', (error.StackTrace ?? "").Split('\n').Take(12))}");
        }
        catch (Exception)
        {
        }
    }

    public static IReadOnlyList<LogEntry> Entries() => RollingLog.ReadDirectory(Log.Directory, 4 * 1024 * 1024);

    // The service's log, fetched over the pipe, merged with the desktop's own, time-ordered
    // and trimmed. A read that can't be made still yields the desktop's own entries, with a
    // warning standing in for the service's.
    public static async Task<string> CollectAsync(
        GatesPipeClient pipe, TimeSpan window, bool errorsOnly, int maxBytes)
    {
        // This is taken before the pipe call, so a slow service doesn't move the window's start.
        DateTimeOffset since = DateTimeOffset.UtcNow.Subtract(window);
        IReadOnlyList<LogEntry> fromService;
        try
        {
            // Hours are rounded up, so a 90-minute window asks for 2 hours. The cut to since is
            // made after the merge.
            LocalResponse answer = await pipe.SendAsync(new
            {
                command = "log",
                hours = (int)Math.Ceiling(window.TotalHours),
                errorsOnly,
                maxBytes,
            });
            fromService = answer.Ok
                ? RollingLog.Parse(answer.Log ?? "")
                : [RollingLog.Entry(DateTimeOffset.UtcNow, LogSeverity.Warning, "Gates.Desktop",
                    "The service's log could not be read: " + answer.Error)];
        }
        catch (Exception error)
        {
            fromService = [RollingLog.Entry(DateTimeOffset.UtcNow, LogSeverity.Warning, "Gates.Desktop",
                "The service's log could not be read: " + error.Message)];
        }
        // Filtering and the byte cap apply to the merged entries, so maxBytes bounds the whole
        // result rather than each source.
        return RollingLog.Excerpt(
            RollingLog.Merge(fromService, Entries()), since, errorsOnly, maxBytes);
    }
}
