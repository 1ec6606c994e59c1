using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Gates.Wednesday;

internal static class DesktopProcess {
    internal static readonly TimeSpan StartupLimit = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan UpdatePollInterval = TimeSpan.FromMilliseconds(250);

    internal static bool FailedAtStart(bool startedHere, int exitCode, TimeSpan lifetime) =>
        startedHere && (uint)exitCode >= 0xC0000000 && lifetime <= StartupLimit;

    internal static ProcessStartInfo StartInfo(string directory) => new(Path.Combine(directory, "Gates.Desktop.exe")) {
        WorkingDirectory = Path.GetTempPath(),
        UseShellExecute = false,
        CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden
    };

    internal static async Task<DesktopWatchResult> WatchOnceAsync(
        EventWaitHandle updateRequest,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken stoppingToken) {
        string directory = AppContext.BaseDirectory;
        Process? running = FindRunning(directory);
        DateTimeOffset startedAt = DateTimeOffset.UtcNow;
        using Process desktop = running ?? Process.Start(StartInfo(directory))
            ?? throw new InvalidOperationException("Windows did not start Time Gates Desktop.");
        Task exited = desktop.WaitForExitAsync(stoppingToken);
        while (!exited.IsCompleted) {
            bool requested = updateRequest.WaitOne(0);
            // Never preempt a normal launch; act only once the Service is stopping.
            bool stopping = requested && UpdateCoordinator.ServiceIsStopping();
            if (UpdateCoordinator.ShouldPrepare(requested, stopping)) {
                UpdateCoordinator.StartResume(directory, desktop.Id);
                try { desktop.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
                await exited;
                return DesktopWatchResult.UpdatePrepared;
            }
            await Task.WhenAny(exited, delay(UpdatePollInterval, stoppingToken));
        }
        await exited;
        int exitCode;
        try { exitCode = desktop.ExitCode; }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) {
            return DesktopWatchResult.Exited;
        }
        return FailedAtStart(running is null, exitCode, DateTimeOffset.UtcNow - startedAt)
            ? DesktopWatchResult.FailedAtStart
            : DesktopWatchResult.Exited;
    }

    private static Process? FindRunning(string directory) {
        string expected = Path.GetFullPath(Path.Combine(directory, "Gates.Desktop.exe"));
        using Process current = Process.GetCurrentProcess();
        Process? found = null;
        foreach (Process process in Process.GetProcessesByName("Gates.Desktop")) {
            try {
                if (found is null && process.SessionId == current.SessionId
                    && string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? ""), expected, StringComparison.OrdinalIgnoreCase)) {
                    found = process;
                    continue;
                }
            } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException) { }
            process.Dispose();
        }
        return found;
    }
}
