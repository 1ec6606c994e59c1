using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using Gates.Desktop.Testing;

namespace Gates.Desktop;

// Where a person starts and stops a UI test session (App.Testing), from the lock screen's menu.
// Its controls' ids start with "UiTest", so the relay never offers them.
public partial class UiTestWindow : Window
{
    static UiTestWindow? _open;
    readonly UiTestSession _testing = ((App)Application.Current).Testing;

    public static void Open(Window owner)
    {
        if (_open is { } open)
        {
            open.Activate();
            return;
        }
        _open = new UiTestWindow { Owner = owner };
        _open.Show();
    }

    UiTestWindow()
    {
        InitializeComponent();
        UiTestFolder.Text = _testing.Mailbox
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gates", "ui-test");
        UiTestAddress.Text = (_testing.Address ?? NetworkAddress())?.ToString() ?? "";
        _testing.StateChanged += Render;
        Closed += (_, _) =>
        {
            _testing.StateChanged -= Render;
            _open = null;
        };
        Render();
    }

    // This PC's own address on the test network (the approved workspace's /24), when it has one.
    static IPAddress? NetworkAddress()
    {
        var client = UiTestHttpServer.AllowedClient;
        return NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(network => network.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(client) &&
                address.GetAddressBytes().Take(3).SequenceEqual(client.GetAddressBytes().Take(3)));
    }

    void Render()
    {
        var running = _testing.IsRunning;
        UiTestFolder.IsEnabled = UiTestAddress.IsEnabled = UiTestExpiry.IsEnabled = UiTestStart.IsEnabled = !running;
        UiTestStop.IsEnabled = running;
        UiTestState.Text = running
            ? $"Session {_testing.SessionId} is served at http://{_testing.Address}:{UiTestHttpServer.Port}/ until {_testing.ExpiresAt?.ToLocalTime():t}."
            : "No UI test session is running.";
    }

    async void Start_Click(object sender, RoutedEventArgs e)
    {
        UiTestStart.IsEnabled = false;
        try
        {
            var minutes = int.Parse((string)((ComboBoxItem)UiTestExpiry.SelectedItem).Tag);
            await _testing.StartAsync(
                UiTestFolder.Text.Trim(), IPAddress.Parse(UiTestAddress.Text.Trim()), DateTimeOffset.UtcNow.AddMinutes(minutes));
        }
        catch (Exception error) when (
            error is ArgumentException or FormatException or InvalidOperationException or IOException or
                UnauthorizedAccessException or SocketException)
        {
            Render();
            UiTestState.Text = error.Message;
        }
    }

    void Stop_Click(object sender, RoutedEventArgs e) => _testing.Stop();
}
