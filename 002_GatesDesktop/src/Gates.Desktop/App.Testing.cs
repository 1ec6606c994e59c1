using Gates.Desktop.Testing;

namespace Gates.Desktop;

// The UI test session (mailbox server and executor) and the testing relay; both start stopped.
public partial class App
{
    public UiTestSession Testing { get; } = new();

    public UiTestRelay RelayTesting { get; } = new();
}
