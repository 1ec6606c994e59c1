namespace Gates.Wednesday;

internal enum DesktopWatchResult {
    Exited,
    UpdatePrepared,
    FailedAtStart
}

internal static class DesktopSupervisor {
    internal static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan LongestDelay = TimeSpan.FromMinutes(1);

    internal static TimeSpan DelayAfter(int consecutiveFailures) {
        TimeSpan result = RestartDelay;
        for (int index = 1; index < consecutiveFailures && result < LongestDelay; index++) {
            result += result;
        }
        return result < LongestDelay ? result : LongestDelay;
    }

    internal static async Task RunAsync(
        Func<CancellationToken, Task<DesktopWatchResult>> watchDesktop,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken stoppingToken) {
        int failures = 0;
        while (!stoppingToken.IsCancellationRequested) {
            try {
                DesktopWatchResult result = await watchDesktop(stoppingToken);
                if (result == DesktopWatchResult.UpdatePrepared) break;
                failures = result == DesktopWatchResult.FailedAtStart ? failures + 1 : 0;
            } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
                break;
            } catch (Exception) {
                failures++;
            }
            if (stoppingToken.IsCancellationRequested) break;
            try { await delay(DelayAfter(failures), stoppingToken); } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
        }
    }
}
