using System.Threading;

namespace Gates.Wednesday;

internal static class Program {
    private static async Task<int> Main() {
        using Mutex single = new(true, @"Local\TempoWednesday", out bool createdNew);
        if (!createdNew) return 0;
        using EventWaitHandle updateRequest = new(false, EventResetMode.ManualReset, UpdateCoordinator.RequestEventName);
        try {
            await DesktopSupervisor.RunAsync(
                token => DesktopProcess.WatchOnceAsync(updateRequest, Task.Delay, token),
                Task.Delay,
                CancellationToken.None);
            return 0;
        } finally {
            // Release only if this thread still owns the mutex.
            try { single.ReleaseMutex(); } catch (ApplicationException) { }
        }
    }
}
