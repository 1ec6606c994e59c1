using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Gates.Core;

namespace Gates.Desktop;

/// <summary>Runs the owner's own schedule on this PC: a tray balloon when a zone's reminder is due,
/// and the cover over the screen when a covered zone's time comes, put away with Keep going or
/// Done for today. The owner's choices are kept between runs; a file that cannot be read starts
/// afresh and one that cannot be written keeps them for this run.</summary>
internal sealed class OwnPlanController
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gates", "own-choices.json");
    private readonly System.Windows.Forms.NotifyIcon _tray;
    private string? _reminderTitle;
    private Window? _cover;
    private OwnZoneWindow? _covering;

    public event EventHandler? OpenTempoRequested;
    public event EventHandler? FeedbackRequested;

    public OwnPlanChoices Choices { get; }

    public OwnPlanController(System.Windows.Forms.NotifyIcon tray)
    {
        _tray = tray;
        Choices = Load();
        // Only this controller's own reminder balloon opens Time Gates.
        _tray.BalloonTipClicked += (_, _) =>
        {
            if (_reminderTitle is not null && _tray.BalloonTipTitle == _reminderTitle)
                OpenTempoRequested?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>No plan (not paired, or own mode left) puts the cover away and reminds of nothing.</summary>
    public void Update(OwnPlan? plan, DateTimeOffset now)
    {
        Choices.Prune(now);
        if (plan is null)
        {
            CloseCover();
            return;
        }
        var zone = plan.TimeZoneIdentifier;
        if (OwnPlanRules.ReminderDue(plan, Choices, now) is { } reminder)
        {
            var (title, body) = GatesCopy.Own.Reminder(reminder, now, zone);
            OwnPlanRules.MarkReminded(Choices, reminder);
            Save();
            Balloon(title, body);
        }
        if (OwnPlanRules.CoverDue(plan, Choices, now) is not { } cover)
            CloseCover();
        else if (cover.Key != _covering?.Key)
            ShowCover(cover, now, zone);
    }

    public void Pause(DateTimeOffset now)
    {
        OwnPlanRules.Pause(Choices, now);
        Save();
    }

    private void Balloon(string title, string body)
    {
        _reminderTitle = title;
        _tray.BalloonTipTitle = title;
        _tray.BalloonTipText = body;
        _tray.ShowBalloonTip(10_000);
    }

    private void ShowCover(OwnZoneWindow window, DateTimeOffset now, string zone)
    {
        CloseCover();
        _covering = window;
        var content = new StackPanel { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(Words(GatesCopy.Own.CoverEyebrow(window, zone), 14, "Teal"));
        content.Children.Add(Words(GatesCopy.Own.CoverDate(now, zone), 13, "Muted"));
        var headline = Words(GatesCopy.Own.CoverHeadline(window, now, zone), 30, "Ink");
        headline.FontFamily = (FontFamily)Application.Current.Resources["DisplayFont"];
        headline.Margin = new Thickness(0, 12, 0, 24);
        content.Children.Add(headline);

        content.Children.Add(Words(GatesCopy.Own.KeepGoing, 14, "Muted"));
        var keepGoing = new WrapPanel { Margin = new Thickness(0, 8, 0, 16) };
        foreach (var minutes in OwnPlanRules.KeepGoingMinutes)
        {
            var choice = ActionButton(GatesCopy.Own.Minutes(minutes), "WinButton");
            AutomationProperties.SetName(choice, GatesCopy.Own.KeepGoing + ": " + GatesCopy.Own.Minutes(minutes));
            choice.Click += (_, _) =>
            {
                var until = OwnPlanRules.KeepGoing(Choices, window, minutes, DateTimeOffset.UtcNow);
                Save();
                CloseCover();
                Balloon(GatesCopy.Own.KeptGoingTitle(until, zone), GatesCopy.Own.KeptGoingBody(until, zone));
            };
            keepGoing.Children.Add(choice);
        }
        content.Children.Add(keepGoing);

        var done = ActionButton(GatesCopy.Own.DoneForToday, "WinPrimaryButton");
        done.HorizontalAlignment = HorizontalAlignment.Left;
        done.Click += (_, _) =>
        {
            OwnPlanRules.DoneForToday(Choices, window);
            Save();
            CloseCover();
        };
        content.Children.Add(done);
        var help = Words(GatesCopy.Own.CoverHelp, 13, "Muted");
        help.Margin = new Thickness(0, 20, 0, 0);
        content.Children.Add(help);

        // Time Gates and feedback open above the cover, which stays behind them.
        var links = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 24, 0, 0) };
        var open = ActionButton(GatesCopy.Own.OpenTempo, "LinkButton");
        open.Click += (_, _) => StepBack(OpenTempoRequested);
        var feedback = ActionButton(GatesCopy.FeedbackButton, "LinkButton");
        feedback.Margin = new Thickness(16, 0, 0, 0);
        feedback.Click += (_, _) => StepBack(FeedbackRequested);
        links.Children.Add(open);
        links.Children.Add(feedback);
        content.Children.Add(links);

        _cover = new Window
        {
            Title = GatesCopy.Own.PlanTitle,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            WindowState = WindowState.Maximized,
            Topmost = true,
            ShowInTaskbar = false,
            Background = DashboardRows.Paint("Paper"),
            Foreground = DashboardRows.Paint("Ink"),
            FontFamily = (FontFamily)Application.Current.Resources["UiFont"],
            Content = content,
        };
        AutomationProperties.SetAutomationId(_cover, "Time Gates.OwnCover");
        _cover.Show();
        _cover.Activate();
        DesktopUsage.Record(UsageBeacons.OwnCoverShown);
    }

    private void StepBack(EventHandler? requested)
    {
        if (_cover is not null) _cover.Topmost = false;
        requested?.Invoke(this, EventArgs.Empty);
    }

    private void CloseCover()
    {
        _covering = null;
        _cover?.Close();
        _cover = null;
    }

    private static TextBlock Words(string text, double size, string brush) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = DashboardRows.Paint(brush),
        TextWrapping = TextWrapping.Wrap,
    };

    private static Button ActionButton(string text, string style) => new()
    {
        Content = text,
        Style = (Style)Application.Current.Resources[style],
        Margin = new Thickness(0, 0, 8, 8),
    };

    private static OwnPlanChoices Load()
    {
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<OwnPlanChoices>(File.ReadAllText(FilePath)) is { } saved)
                return saved;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            DesktopLog.Warning("OwnPlanController", "Your own schedule's choices could not be read.", exception);
        }
        return new OwnPlanChoices();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(Choices));
            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DesktopLog.Warning("OwnPlanController", "Your own schedule's choices could not be saved.", exception);
        }
    }
}
