using Gates.Core;

namespace Gates.Desktop;

// The desktop's line to the service's usage counts: fire-and-forget over the same pipe every
// other call uses, carrying only the feature's name. Reporting never blocks the caller.
public static class DesktopUsage
{
    private static readonly GatesPipeClient Pipe = new();

    public static void Record(string feature)
    {
        // Invalid names are dropped before any pipe work starts.
        if (!UsageBeacons.IsValidFeature(feature))
        {
            return;
        }
        // This runs off the caller's thread and its task is discarded, so Record returns at once.
        _ = Task.Run(async () =>
        {
            try { await Pipe.SendAsync(new { command = "usage", feature }); }
            catch (Exception) { /* counts only; a miss is a number that wasn't counted */ }
        });
    }
}
