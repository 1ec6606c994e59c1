using System.Windows;
using System.Windows.Controls;
using Gates.Core;

namespace Gates.Desktop;

/// <summary>The own-schedule page: the zone now, when the next cover comes up, today's zones, and the pause switch.</summary>
public partial class OwnPlanView : UserControl
{
    public event EventHandler? PauseRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? FeedbackRequested;

    public OwnPlanView()
    {
        InitializeComponent();
        PauseButton.Content = GatesCopy.Own.Pause;
        ZonesHeading.Text = GatesCopy.Own.TodaysZones;
        FeedbackButton.Content = GatesCopy.FeedbackButton;
        SettingsButton.Content = GatesCopy.SettingsAndTroubleshooting;
    }

    public void Render(OwnPlan? plan, OwnPlanChoices choices, DateTimeOffset now)
    {
        ZoneRows.Children.Clear();
        if (plan is null)
        {
            EyebrowText.Text = GatesCopy.Own.PlanTitle;
            TitleText.Text = GatesCopy.Own.NoPlan;
            NextText.Text = CountText.Text = CountCaption.Text = PauseText.Text = "";
            PauseButton.Visibility = Visibility.Collapsed;
            return;
        }
        var zone = plan.TimeZoneIdentifier;
        var current = plan.Current(now);
        EyebrowText.Text = GatesCopy.Own.PlanName(plan) ?? GatesCopy.Own.PlanTitle;
        TitleText.Text = current is null ? GatesCopy.Own.PlanTitle : GatesCopy.Own.BandTitle(current.ZoneName, plan);
        var next = OwnPlanRules.NextCover(plan, choices, now);
        NextText.Text = next is null ? "" : GatesCopy.Own.NextCover(next, now, zone);
        CountText.Text = next is null ? "" : GatesCopy.Own.Count(next.CoverAt!.Value, now);
        CountCaption.Text = next is null ? "" : GatesCopy.Own.CountUntil(next, zone);

        var paused = OwnPlanRules.IsPaused(choices, now);
        PauseButton.Visibility = Visibility.Visible;
        PauseButton.IsEnabled = !paused;
        PauseText.Text = paused
            ? GatesCopy.Own.PauseOutlook(OwnPlanRules.PauseOutlook(plan, choices.PausedFrom!.Value, choices.PausedUntil!.Value), now, zone)
            : "";

        foreach (var window in plan.Today(now))
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var span = new TextBlock
            {
                Text = GatesCopy.Own.Span(window, zone),
                Width = 110,
                FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["MonoFont"],
                FontSize = 13,
                Foreground = DashboardRows.Paint("Muted"),
            };
            DockPanel.SetDock(span, Dock.Left);
            row.Children.Add(span);
            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = window.Contains(now) ? window.ZoneName + " · " + GatesCopy.Own.Now : window.ZoneName,
                FontWeight = window.Contains(now) ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
            });
            text.Children.Add(new TextBlock
            {
                Text = GatesCopy.Own.Row(window, zone),
                FontSize = 12.5,
                Foreground = DashboardRows.Paint("Muted"),
                TextWrapping = TextWrapping.Wrap,
            });
            row.Children.Add(text);
            ZoneRows.Children.Add(row);
        }
    }

    void Pause_Click(object sender, RoutedEventArgs e) => PauseRequested?.Invoke(this, EventArgs.Empty);

    void Settings_Click(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke(this, EventArgs.Empty);

    void Feedback_Click(object sender, RoutedEventArgs e) => FeedbackRequested?.Invoke(this, EventArgs.Empty);
}
