using WinApplication = System.Windows.Application;

namespace Gates.Desktop.Testing;

// App.RelayTesting: runs testing-relay commands against the live UI; IsRunning while one is in hand.
public sealed class UiTestRelay
{
    private readonly GatesPipeClient pipe = new();
    private int running;

    public event Action? StateChanged;

    public bool IsRunning => running > 0;

    public async Task<Dictionary<string, object?>> ExecuteAsync(RelayCommand command, CancellationToken token)
    {
        Interlocked.Increment(ref running);
        Changed();
        try
        {
            return await UiTestRelayActions.ExecuteAsync(command, pipe, token);
        }
        finally
        {
            Interlocked.Decrement(ref running);
            Changed();
        }
    }

    private void Changed() => WinApplication.Current.Dispatcher.BeginInvoke(() => StateChanged?.Invoke());
}
