using Gates.Wednesday;

namespace Gates.Tests.Wednesday;

public class DesktopSupervisorTests {
    // E = exited, F = failed at start, X = threw, P = update prepared.
    [Theory]
    [InlineData("E,E,P", "1,1")]
    [InlineData("F,F,F,F,F,F,F,F,E,F,P", "1,2,4,8,16,32,60,60,1,1")]
    [InlineData("X,X,E,P", "1,2,1")]
    public async Task RunAsync_restarts_after_the_delay_for_the_run_before(string results, string delays) {
        Queue<string> pending = new(results.Split(','));
        List<double> waited = [];
        await DesktopSupervisor.RunAsync(
            _ => (pending.Count == 0 ? "P" : pending.Dequeue()) switch {
                "E" => Task.FromResult(DesktopWatchResult.Exited),
                "F" => Task.FromResult(DesktopWatchResult.FailedAtStart),
                "X" => throw new InvalidOperationException("Windows did not start Time Gates Desktop."),
                _ => Task.FromResult(DesktopWatchResult.UpdatePrepared)
            },
            (wait, _) => { waited.Add(wait.TotalSeconds); return Task.CompletedTask; },
            CancellationToken.None);
        Assert.Empty(pending);
        Assert.Equal(delays, string.Join(",", waited));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RunAsync_stops_when_cancelled(bool duringDelay) {
        using CancellationTokenSource stop = new();
        int watches = 0;
        await DesktopSupervisor.RunAsync(
            token => {
                if (watches++ > 0) return Task.FromResult(DesktopWatchResult.UpdatePrepared);
                if (!duringDelay) {
                    stop.Cancel();
                    token.ThrowIfCancellationRequested();
                }
                return Task.FromResult(DesktopWatchResult.Exited);
            },
            (_, token) => {
                stop.Cancel();
                return Task.FromCanceled(token);
            },
            stop.Token);
        Assert.Equal(1, watches);
    }
}
