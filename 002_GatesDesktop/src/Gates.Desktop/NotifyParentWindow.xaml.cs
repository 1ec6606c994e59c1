/*
 * Lets the user send a parent a note or a request for more time about the foreground app, with an
 * optional suggestion of which group the app belongs in, over the pipe client. The constructor
 * reads the LocalResponse snapshot to decide night mode (device locked) and whether time may be
 * asked, then builds toggle chips through Chip, which registers each chip in one of three
 * dictionaries. Send_Click reads the checked chips back from those dictionaries, builds and cleans
 * a NotifyParentAsk, sends a "notifyParent" command and swaps the compose panel for a receipt.
 * ViewPlan_Click fetches a web sign-in URL and opens the schedule modally, and AppIcons supplies
 * the app's icon.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Gates.Core;

namespace Gates.Desktop;

public partial class NotifyParentWindow : Window
{
    private readonly GatesPipeClient _pipe;
    private readonly ForegroundApp? _app;
    private readonly string? _cluster;
    private readonly bool _canAskTime;
    /// <summary>
    /// Chip-to-value maps that also act as the exclusivity sets for Chip; in _minutes, -1 marks
    /// "Other" (read from the custom box) and 0 marks "Just a note".
    /// </summary>
    private readonly Dictionary<ToggleButton, int> _minutes = new();
    private readonly Dictionary<ToggleButton, NotifyReason> _reasons = new();
    private readonly Dictionary<ToggleButton, string> _groups = new();
    /// <summary>
    /// _sending blocks repeat clicks while a send is awaited; _sent blocks every later send once
    /// the receipt is shown.
    /// </summary>
    private bool _sending;
    private bool _sent;
    /// <summary>
    /// JSON of the last ask that was built; a different signature triggers a new request id.
    /// </summary>
    private string? _draftSignature;
    private string? _requestId;
    private readonly string? _kidName;
    private readonly string? _preTicked;
    private readonly bool _filed;
    private readonly bool _night;
    /// <summary>
    /// Raised after a successful send; the argument is true when minutes were asked for and false
    /// for a plain note.
    /// </summary>
    public event EventHandler<bool>? Sent;

    public NotifyParentWindow(GatesPipeClient pipe, LocalResponse response,
        ForegroundApp? app, string? cluster, NotifyParentFrom from)
    {
        InitializeComponent();
        DesktopUsage.Record("pc.notify-parent.open");
        _pipe = pipe;
        _app = app;
        _cluster = cluster;

        Title = $"Time Gates · {GatesCopy.NotifyTitle}";
        HeadingText.Text = GatesCopy.NotifyTitle;
        AskForLabel.Text = GatesCopy.NotifyAskFor;
        BecauseLabel.Text = GatesCopy.NotifyBecause;
        NoteHint.Text = GatesCopy.NotifyNoteHint;
        ClassifyHeading.Text = GatesCopy.ClassifyApp;
        ClassifyHint.Text = GatesCopy.ClassifyHint;
        SendButton.Content = GatesCopy.NotifySend;
        CancelButton.Content = GatesCopy.NotifyCancel;
        AutomationProperties.SetName(NoteBox, GatesCopy.NotifyNoteHint);

        var snapshot = response.Snapshot;
        _kidName = snapshot?.KidName;
        // A missing snapshot or window counts as not night, because the null-propagated value is
        // compared with true.
        _night = snapshot?.Current.Window?.DeviceLocked == true;
        _filed = response.CurrentAppFiled;
        // Null when there is no snapshot or no current window; otherwise the zone name and its
        // end, shown as a clock time in the policy's time zone.
        var window = snapshot?.Policy.ForReminders().CurrentDisplayWindow(snapshot.ServerTime);
        ScheduleContext.Text = window is null
            ? "Your current schedule is not available yet."
            : $"{window.ZoneName} ends at {PolicyTime.Clock(window.End, snapshot!.Policy.TimeZoneIdentifier)}";

        var name = GatesCopy.HeldAppName(app?.Name, app?.Executable);
        // Time can be asked only outside night mode, not from the chore gate, and only for a known
        // cluster other than "tempo" or an always-open or always-shut group; otherwise the minutes
        // row is hidden and Send_Click uses 0.
        _canAskTime = !_night && from != NotifyParentFrom.ChoreGate
            && cluster is not null && cluster != "tempo"
            && !AppGroups.IsAlwaysOpen(cluster) && !AppGroups.IsAlwaysShut(cluster);

        AppCard.Visibility = name is null ? Visibility.Collapsed : Visibility.Visible;
        AppNameText.Text = name ?? "";
        // At night, an unfiled app in a real group is described with the zone and its end time;
        // every other case uses AppLine.
        AppLineText.Text = _night && !_filed && cluster is not null && cluster != "tempo"
            ? GatesCopy.InGroupForNow(cluster, window?.ZoneName, window is null ? null : PolicyTime.Clock(window.End, snapshot!.Policy.TimeZoneIdentifier))
            : AppLine(snapshot, response, cluster, from);
        AppIcon.Source = app is null ? null : AppIcons.For(app.ProcessId);

        var offered = GatesCopy.MoreTimeChoices;
        // The first two chips take their labels by index from MoreTimeChoices, falling back to "15
        // minutes" and "30 minutes" when that list is shorter.
        foreach (var (minutes, display) in new[] { (15, 0), (30, 1) })
        {
            AskForChoices.Children.Add(Chip(display < offered.Count ? offered[display] : $"{minutes} minutes",
                _minutes, minutes, exclusive: true));
        }
        AskForChoices.Children.Add(Chip("1 hour", _minutes, 60, exclusive: true));
        var other = Chip("Other", _minutes, -1, exclusive: true);
        AskForChoices.Children.Add(other);
        var noTime = Chip("Just a note", _minutes, 0, exclusive: true);
        // Starts on the note-only choice; checking any other minutes chip unchecks it through
        // Chip's handler.
        noTime.IsChecked = true;
        AskForChoices.Children.Add(noTime);
        other.Checked += (_, _) =>
        {
            CustomMinutesPanel.Visibility = Visibility.Visible;
            CustomMinutesBox.Focus();
        };
        other.Unchecked += (_, _) => CustomMinutesPanel.Visibility = Visibility.Collapsed;
        AskForRow.Visibility = _canAskTime ? Visibility.Visible : Visibility.Collapsed;

        foreach (var reason in NotifyParentAsk.OfferedReasons)
        {
            BecauseChoices.Children.Add(Chip(GatesCopy.ReasonWords(reason), _reasons, reason, exclusive: false));
        }
        BecauseRow.Visibility = _night ? Visibility.Collapsed : Visibility.Visible;

        var hasApp = name is not null && !string.IsNullOrEmpty(app?.Executable);
        // A suggested group is pre-ticked only when the app has both a display name and an
        // executable.
        _preTicked = hasApp ? NotifyParentAsk.PreTicked(cluster) : null;
        // Group chips go into the night panel or the classify panel, and the visibility lines
        // below show at most one of them.
        var groupChoices = _night ? NightGroupChoices : ClassifyChoices;
        foreach (var group in GatesCopy.ClassifyGroups)
        {
            var chip = Chip(GatesCopy.GroupName(group), _groups, group, exclusive: true);
            chip.IsChecked = group == _preTicked;
            groupChoices.Children.Add(chip);
        }
        ClassifyPanel.Visibility = hasApp && !_night ? Visibility.Visible : Visibility.Collapsed;
        // Opens the classify expander only when there is a pre-ticked suggestion for an app not
        // yet filed.
        ClassifyPanel.IsExpanded = _preTicked is not null && !_filed;

        NightGroupPanel.Visibility = hasApp && _night ? Visibility.Visible : Visibility.Collapsed;
        NightGroupHeading.Text = GatesCopy.NotifyWhatIsItFor;
        NightGroupHint.Text = GatesCopy.ClassifyHint;

        if (_night)
        {
            SchedulePanel.Visibility = Visibility.Collapsed;
            NightNoteHeading.Text = GatesCopy.NotifyNightNoteTitle;
            NightNoteHeading.Visibility = Visibility.Visible;
            NextText.Inlines.Add(new Bold(new Run(GatesCopy.NotifyNightQuiet)));
            NextText.Inlines.Add(new LineBreak());
            NextText.Inlines.Add(new Run(GatesCopy.NotifyNightNothingOpens));
        }
        else
        {
            NextText.Text = $"{(from == NotifyParentFrom.WhileOpen
                ? GatesCopy.NotifyNextWhileOpen : GatesCopy.NotifyNextFromGate)} {GatesCopy.NotifyExpiry}";
        }

        Loaded += (_, _) =>
        {
            // Keeps the window within the work area less 32 pixels, but never below 200.
            MaxHeight = Math.Max(200, SystemParameters.WorkArea.Height - 32);
            NoteBox.Focus();
        };
    }

    private static string AppLine(DashboardSnapshot? snapshot, LocalResponse response, string? cluster, NotifyParentFrom from)
    {
        // An empty line for no cluster or "tempo"; with no snapshot, only the group name.
        if (cluster is null || cluster == "tempo") return "";
        var group = GatesCopy.InGroup(cluster);
        if (snapshot is null) return group;
        var tz = snapshot.Policy.TimeZoneIdentifier;
        // While the app is open a running countdown wins; otherwise the decision's opening time if
        // there is one, else just the group name.
        if (from == NotifyParentFrom.WhileOpen)
        {
            var countdown = WarningLadder.Countdown(snapshot.Policy, snapshot.Current, cluster, snapshot.ServerTime);
            if (countdown is not null)
                return $"{group} · {countdown.MinutesRemaining} min {GatesCopy.LeftForAt(cluster, PolicyTime.Clock(countdown.ClosesAt, tz))}";
        }
        return response.Decision?.OpensAt is { } opens
            ? $"{group} · {GatesCopy.ClosedUntil(GatesCopy.OpeningClock(opens, snapshot.ServerTime, tz))}"
            : group;
    }

    private ToggleButton Chip<T>(string words, Dictionary<ToggleButton, T> set, T value, bool exclusive)
    {
        var chip = new ToggleButton { Content = words, Style = (Style)FindResource("ChoiceChip") };
        AutomationProperties.SetName(chip, words);
        // Registering the chip is what lets Send_Click find its value; in an exclusive set,
        // checking one chip unchecks every other, but unchecking leaves the set with none checked.
        set[chip] = value;
        if (exclusive)
        {
            chip.Checked += (_, _) =>
            {
                foreach (var other in set.Keys.Where(other => other != chip))
                    other.IsChecked = false;
            };
        }
        return chip;
    }

    private async void Send_Click(object? sender, RoutedEventArgs e)
    {
        if (_sending || _sent) return;
        StatusText.Visibility = Visibility.Collapsed;

        // With nothing checked, FirstOrDefault yields 0, which also becomes a null minutes value.
        var selected = _canAskTime ? _minutes.Where(item => item.Key.IsChecked == true).Select(item => item.Value).FirstOrDefault() : 0;
        int? minutes = selected <= 0 ? null : selected;
        if (selected == -1)
        {
            // NumberStyles.None rejects signs, spaces and decimal points, so "45" parses but "-5"
            // and "4.5" fail before IsValidMinutes checks the value.
            if (!int.TryParse(CustomMinutesBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var custom)
                || !NotifyParentAsk.IsValidMinutes(custom))
            {
                ShowError("Enter a whole number of minutes greater than zero.");
                CustomMinutesBox.Focus();
                return;
            }
            minutes = custom;
        }

        NotifyParentAsk ask;
        try
        {
            // The constructor or Clean can throw ArgumentException; its message is shown and
            // nothing is sent.
            ask = new NotifyParentAsk(
                minutes,
                _reasons.Where(item => item.Key.IsChecked == true).Select(item => item.Value).ToArray(),
                NoteBox.Text,
                NotifyParentAsk.PickToSend(_groups.Where(item => item.Key.IsChecked == true).Select(item => item.Value).FirstOrDefault(), _preTicked, _filed),
                _app?.Name,
                _app?.Executable,
                _cluster).Clean();
        }
        catch (ArgumentException error)
        {
            ShowError(error.Message);
            return;
        }

        // A retry of exactly the same content keeps the same request id, so the
        // backend can return the recorded result when the first answer was lost.
        // Changing anything creates a new request on purpose.
        var signature = System.Text.Json.JsonSerializer.Serialize(ask);
        if (_draftSignature != signature)
        {
            _draftSignature = signature;
            // The "N" format gives 32 hex digits with no hyphens.
            _requestId = $"request_{Guid.NewGuid():N}";
        }

        // Both guards are set before the await, so a click during the send returns at the first
        // check.
        _sending = true;
        SendButton.IsEnabled = false;
        try
        {
            var response = await _pipe.SendAsync(new
            {
                command = "notifyParent",
                requestId = _requestId,
                minutes = ask.Minutes,
                reasons = ask.Reasons.Select(NotifyParentAsk.ReasonKey).ToArray(),
                note = ask.Note,
                suggestedGroup = ask.SuggestedGroup,
                appName = ask.AppName,
                appExe = ask.AppExe,
                cluster = ask.Cluster,
            });
            // On failure the compose panel and signature stay, so resending unchanged content
            // reuses the same request id.
            if (!response.Ok)
            {
                ShowError(response.Error ?? GatesCopy.NoteOffline);
                return;
            }
            // Marking sent before the UI switch stops any further send from this window, even
            // though the finally re-enables the button.
            _sent = true;
            Sent?.Invoke(this, !ask.IsNote);
            // Night mode always shows the night wording; by day the heading and text depend on
            // whether the ask is only a note.
            ReceiptHeading.Text = _night
                ? GatesCopy.NotifySent
                : ask.IsNote ? "Note sent" : "Request sent";
            ReceiptText.Text = _night ? GatesCopy.NotifyNightQuiet
                : ask.IsNote ? "Your parent received your message. Your schedule stays the same."
                : $"You asked for {ask.Minutes} more minutes. Your parent decides; sending a request does not add time.";
            ReceiptMoreTimeHint.Visibility = _night ? Visibility.Collapsed : Visibility.Visible;
            ComposePanel.Visibility = Visibility.Collapsed;
            ReceiptPanel.Visibility = Visibility.Visible;
            SendButton.IsDefault = false;
            ReceiptDoneButton.IsDefault = true;
            ReceiptDoneButton.Focus();
        }
        catch (Exception error)
        {
            // Pipe exceptions are shown like a refused reply; _sent stays false so the user can
            // try again.
            ShowError(error.Message);
        }
        finally
        {
            _sending = false;
            SendButton.IsEnabled = true;
        }
    }

    private async Task<Uri> CreatePlanSignInAsync()
    {
        // Fails unless the reply is Ok and carries a URL; this method is also handed to
        // ChecklistWindow so it can request a new sign-in itself.
        var response = await _pipe.SendAsync(new { command = "webSignIn" });
        if (!response.Ok || response.WebSignInUrl is null)
            throw new InvalidOperationException(response.Error ?? "Your schedule could not open. Try again.");
        return new Uri(response.WebSignInUrl);
    }

    private async Task RefreshPlanAsync()
    {
        // Passed to ChecklistWindow as its refresh callback; a refused reply becomes an exception
        // carrying the server's error.
        var response = await _pipe.SendAsync(new { command = "refresh" });
        if (!response.Ok)
            throw new InvalidOperationException(response.Error ?? "Your schedule could not refresh.");
    }

    private async void ViewPlan_Click(object? sender, RoutedEventArgs e)
    {
        ViewPlanButton.IsEnabled = false;
        try
        {
            var uri = await CreatePlanSignInAsync();
            // The window may have closed or the message been sent during the await, in which case
            // the schedule is not opened.
            if (!IsVisible || _sent) return;
            // ShowDialog blocks until the schedule window closes, and it inherits Topmost so it is
            // not hidden behind this window.
            new ChecklistWindow(this, uri, _kidName, CreatePlanSignInAsync, RefreshPlanAsync, _pipe)
            {
                Page = WebNavigation.PlanPage,
                Title = "Time Gates · Your schedule",
                Topmost = Topmost,
            }.ShowDialog();
        }
        catch (Exception error)
        {
            // Errors are shown only while this window is still visible.
            if (IsVisible) ShowError(error.Message);
        }
        finally
        {
            ViewPlanButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// The running app's own icon. Falls back to nothing when the process has
/// already exited or its file can't be read.
/// </summary>
internal static class AppIcons
{
    public static ImageSource? For(int processId)
    {
        try
        {
            // Any failure, such as an exited process, an unreadable module or an extraction error,
            // falls to the catch and yields no icon.
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            var path = process.MainModule?.FileName;
            if (path is null) return null;
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null) return null;
            var bitmap = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap read-only so it can be shared across threads.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }
}
