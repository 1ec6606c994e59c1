using System.Windows;
using Gates.Core;

namespace Gates.Desktop;

/// <summary>"I'm stuck": the safety release that opens the held app for a while, a few times a day.</summary>
public partial class StuckWindow : Window
{
    readonly Func<Task<LocalResponse>> _startSafetyRelease;

    public event EventHandler? QuitRequested;

    public StuckWindow(Window owner, LocalResponse response, Func<Task<LocalResponse>> startSafetyRelease)
    {
        InitializeComponent();
        DesktopUsage.Record(UsageBeacons.StuckOpen);
        Owner = owner;
        _startSafetyRelease = startSafetyRelease;
        Title = GatesCopy.Stuck;
        HeadingText.Text = GatesCopy.SafetyReleaseTitle;
        BodyText.Text = GatesCopy.SafetyReleaseBody;
        HelperText.Text = GatesCopy.SafetyReleaseHelper;
        CloseButton.Content = GatesCopy.Close;
        QuitButton.Content = GatesCopy.RestartTempo;
        Render(response);
    }

    void Render(LocalResponse response)
    {
        var zone = response.Snapshot?.Policy.TimeZoneIdentifier ?? TimeZoneInfo.Local.Id;
        var running = response.SafetyReleaseUntil is { } until && until > (response.Snapshot?.ServerTime ?? DateTimeOffset.UtcNow);
        StatusText.Text = response.SafetyReleaseEndedByParent
            ? GatesCopy.SafetyReleaseEndedByParent
            : running ? GatesCopy.SafetyReleaseReceipt(response.SafetyReleaseUntil!.Value, zone, response.SafetyReleasePending)
            : "";
        StatusText.Visibility = StatusText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ReleaseButton.Content = GatesCopy.SafetyReleaseButton(response.SafetyReleasesLeftToday);
        ReleaseButton.IsEnabled = !running && response.SafetyReleasesLeftToday > 0;
    }

    async void Release_Click(object sender, RoutedEventArgs e)
    {
        ReleaseButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            var response = await _startSafetyRelease();
            if (!response.Ok)
            {
                ErrorText.Text = response.Error ?? GatesCopy.SafetyReleaseUnavailable;
                ErrorText.Visibility = Visibility.Visible;
                ReleaseButton.IsEnabled = true;
                return;
            }
            Render(response);
        }
        catch (Exception error)
        {
            ErrorText.Text = error.Message;
            ErrorText.Visibility = Visibility.Visible;
            ReleaseButton.IsEnabled = true;
        }
    }

    void Quit_Click(object sender, RoutedEventArgs e)
    {
        Close();
        QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
