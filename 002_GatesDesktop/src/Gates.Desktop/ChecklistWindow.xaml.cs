using System.Windows;
using Gates.Core;

namespace Gates.Desktop;

/// <summary>The family web console in its own window, for the gate and the notify window.</summary>
public partial class ChecklistWindow : Window
{
    readonly Uri _signIn;
    readonly Func<Task<Uri>> _createSignIn;
    readonly Func<Task> _refresh;
    readonly GatesPipeClient _pipe;

    public string? ChoreId { get; set; }
    public Uri? Page { get; set; }
    public string? Freshness { get; set; }

    public ChecklistWindow(Window owner, Uri signIn, string? kidName, Func<Task<Uri>> createSignIn, Func<Task> refresh,
        GatesPipeClient pipe)
    {
        InitializeComponent();
        Owner = owner;
        _signIn = signIn;
        _createSignIn = createSignIn;
        _refresh = refresh;
        _pipe = pipe;
        Title = kidName is { Length: > 0 } ? GatesCopy.WindowTitle(kidName) : GatesCopy.TrayName;
        CloseButton.Content = GatesCopy.Close;
        FeedbackButton.Content = GatesCopy.FeedbackButton;
        View.ReminderPlanRequested += (_, _) =>
            View.ShowError("Open Time Gates to change when your reminders start.");
        Loaded += async (_, _) => await OpenAsync();
        Closed += (_, _) => View.Dispose();
    }

    async Task OpenAsync()
    {
        View.ChoreId = ChoreId;
        View.Page = Page;
        View.Freshness = Freshness;
        try
        {
            await View.OpenAsync(_signIn, _createSignIn, _refresh);
            View.FocusPage();
        }
        catch (Exception error)
        {
            View.ShowError("This page could not open. " + error.Message);
        }
    }

    async void Feedback_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var screenshot = await View.CaptureScreenshotAsync(this);
            new BugReportWindow(this, _pipe, "checklist", screenshot, null) { Topmost = Topmost }.ShowDialog();
        }
        catch (Exception error)
        {
            View.ShowError(error.Message);
        }
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
