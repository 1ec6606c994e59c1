/*
 * Builds and repaints the tray popup from a host-supplied LocalResponse, and turns clicks into
 * events for the host. The constructor fills the fixed rows. Update then draws every changing part
 * in turn: the needs-update banner, the update row, the status line, the countdown band, budgets,
 * snoozes, bounties and chores. Chore rows are rebuilt only when a fingerprint of the chores
 * changes, and never while a chore check started through the CheckChore delegate is still pending.
 * ShowAt places the window near a screen point in device pixels, kept inside that monitor's work
 * area. Most row clicks hide the window before raising their event, and losing focus also hides
 * it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Gates.Core;

namespace Gates.Desktop;

public partial class TrayMenuWindow : Window
{
    /// <summary>
    /// Fingerprint of the data the current chore rows were built from. Null means no rows are built
    /// yet, so the next snapshot always rebuilds them.
    /// </summary>
    private string? _choresKey;
    /// <summary>
    /// True while a CheckChore call is pending. It blocks a second check and stops Update from
    /// rebuilding chore rows, which would throw away the disabled button being saved.
    /// </summary>
    private bool _checkingChore;
    /// <summary>
    /// Copied from the update row's Persistent flag. It decides whether clicking that row asks for
    /// an install or only a new check.
    /// </summary>
    private bool _updateInstalls;

    public event EventHandler? OpenTempoRequested;
    public event EventHandler? ChecklistRequested;
    public event EventHandler? BountiesRequested;
    public event EventHandler? FeedbackRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? TurnScreenTimeOnRequested;
    public event EventHandler? UpdateRequested;
    public event EventHandler? CheckForUpdatesRequested;
    public event EventHandler<string>? ChoreChecked;
    /// <summary>
    /// Supplied by the host. While it is null, chore check buttons do nothing; a response with Ok
    /// false shows its Error in the action status line.
    /// </summary>
    public Func<string, Task<LocalResponse>>? CheckChore { get; set; }

    public TrayMenuWindow()
    {
        InitializeComponent();
        // Each fixed row uses the same icon-and-text layout with the Muted brush; Update later
        // relabels the Bounties row with a count.
        OpenTempoRow.Content = DashboardRows.IconText(
            "ShieldIcon",
            GatesCopy.OpenTempo,
            "Muted",
            14,
            13,
            null,
            10);
        ChecklistRow.Content = DashboardRows.IconText(
            "ChecklistIcon",
            GatesCopy.OpenChecklist,
            "Muted",
            14,
            13,
            null,
            10);
        BountiesRow.Content = DashboardRows.IconText(
            "StarIcon",
            GatesCopy.BountyBoard,
            "Muted",
            14,
            13,
            null,
            10);
        FeedbackRow.Content = DashboardRows.IconText(
            "FeedbackIcon",
            GatesCopy.FeedbackButton,
            "Muted",
            14,
            13,
            null,
            10);
        TurnOnRow.Content = DashboardRows.IconText(
            "ShieldIcon", GatesCopy.PcTurnOnNow, "Muted", 14, 13, null, 10);
        AutomationProperties.SetName(TurnOnRow, GatesCopy.PcTurnOnNow);
        RestartRow.Content = GatesCopy.RestartTempo;
        UpdateText.Text = GatesCopy.CheckForUpdates;
        BuildText.Text = $"build {BuildIdentity.BuildID}";
        AutomationProperties.SetName(OpenTempoRow, GatesCopy.OpenTempo);
        AutomationProperties.SetName(ChecklistRow, GatesCopy.OpenChecklist);
        AutomationProperties.SetName(FeedbackRow, GatesCopy.FeedbackButton);
        // Hiding on deactivation makes the popup close like a menu when the user clicks anywhere
        // else.
        Deactivated += (_, _) => Hide();
    }

    public void Update(LocalResponse response)
    {
        RenderNeedsUpdate(response);
        // The row state comes from the update and check state at the current UTC time. Actionable
        // enables the row; Persistent switches to the bold Teal style and makes a click request an
        // install.
        var install = GatesCopy.UpdateRow(response.Update, response.UpdateCheck, DateTimeOffset.UtcNow);
        UpdateText.Text = install.Title;
        AutomationProperties.SetName(UpdateRow, install.Title);
        UpdateRow.IsEnabled = install.Actionable;
        UpdateText.FontWeight = install.Persistent ? FontWeights.SemiBold : FontWeights.Normal;
        UpdateText.Foreground = Paint(install.Persistent ? "Teal" : "Ink");
        _updateInstalls = install.Persistent;
        var settingUp = response.ProtectionMode == ProtectionMode.NotConfigured;
        StatusText.Text = GatesCopy.StatusLine(
            response.LastSyncedAt,
            DateTimeOffset.UtcNow,
            response.ProtectionMode,
            response.Snapshot?.Policy.DontBlock == true,
            response.FailedOpenReason,
            response.PasswordOff,
            response.Snapshot?.Policy.TimeZoneIdentifier);
        // While setting up the line carries the fallback path, so let it wrap.
        StatusText.TextWrapping = settingUp ? TextWrapping.Wrap : TextWrapping.NoWrap;
        TurnOnRow.Visibility = settingUp ? Visibility.Visible : Visibility.Collapsed;
        // The shield icon shows only when the status line is exactly the protection-on text; any
        // other wording hides it.
        StatusIcon.Visibility = StatusText.Text == GatesCopy.ProtectionOn
            ? Visibility.Visible : Visibility.Collapsed;
        // An empty status line collapses the whole panel rather than leaving a blank gap.
        StatusPanel.Visibility = StatusText.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        // Budgets are cleared before the snapshot check so that a response without a snapshot
        // leaves none behind.
        BudgetRows.Children.Clear();
        var snapshot = response.Snapshot;
        if (snapshot == null)
        {
            // Resetting the key ensures the chores are rebuilt as soon as a snapshot arrives
            // again.
            _choresKey = null;
            ChoreRows.Children.Clear();
            BountyRows.Children.Clear();
            EyebrowText.Text = "";
            CountText.Text = GatesCopy.Connection(
                response.ServerConnected, false, response.ProtectionMode);
            CountCaption.Text = "";
            CountBar.Visibility = Visibility.Collapsed;
            SnoozeText.Text = "";
            // Without a snapshot there is no bounty count, so the row falls back to the plain
            // label.
            BountiesRow.Content = DashboardRows.IconText(
                "StarIcon", GatesCopy.BountyBoard, "Muted", 14, 13, null, 10);
            return;
        }

        // Time zone, server time and the countdown all come from the reminders view of the
        // snapshot. The snooze line, bounties and chore sections still read the snapshot itself.
        var reminders = snapshot.ForReminders();
        var timeZone = reminders.Policy.TimeZoneIdentifier;
        var serverTime = reminders.ServerTime;
        var cluster = response.CurrentCluster;
        RenderCount(snapshot, response, reminders, cluster);

        foreach (var line in StatusBands.Budgets(reminders, response.ProtectionMode))
        {
            BudgetRows.Children.Add(TextRow(line.Name, line.Words));
        }

        // The snooze count is still written when DontBlock is set, but its container is hidden.
        SnoozeText.Text = GatesCopy.SnoozesLeftShort(snapshot.Current.SnoozesRemaining);
        ((FrameworkElement)SnoozeText.Parent).Visibility =
            snapshot.Policy.DontBlock ? Visibility.Collapsed : Visibility.Visible;

        // Bounty rows, unlike chore rows, are rebuilt on every update.
        BountyRows.Children.Clear();
        foreach (var notice in BountyNotices.For(snapshot))
        {
            BountyRows.Children.Add(BountyRow(notice));
        }
        var bountiesLabel = GatesCopy.BountyBoardRow(snapshot.Bounties.AvailableCount);
        BountiesRow.Content = DashboardRows.IconText(
            "StarIcon", bountiesLabel, "Muted", 14, 13, null, 10);
        AutomationProperties.SetName(BountiesRow, bountiesLabel);

        // The tray carries the same decisions as the panel — the same chores, in
        // the same order, the same primary button — decided by the shared policy.
        // Rebuilding on every refresh would answer a misplaced-click with a blank
        // menu, so the rows change only when a chore itself does.
        var choresKey = System.Text.Json.JsonSerializer.Serialize(
            new { snapshot.Chores, timeZone, snapshot.PhotoDeviceName, minute = serverTime.ToUnixTimeSeconds() / 60 });
        if (!_checkingChore && _choresKey != choresKey)
        {
            _choresKey = choresKey;
            ChoreRows.Children.Clear();
            var sections = DashboardChores.For(snapshot.Chores, serverTime);
            // Rows run from last night's chores, then those due now, then other outstanding chores
            // by DueAt. Except drops ones already listed as due now and also removes duplicates
            // from that tail.
            var rows = sections.FromLastNight.Concat(sections.DueNow).Concat(
                snapshot.Chores.Where(item => item.IsOutstanding && !item.FromLastNight)
                    .Except(sections.DueNow).OrderBy(item => item.DueAt)).ToArray();
            // Only the first chore that can be checked without a photo gets the primary style. If
            // every row needs a photo, no row is primary.
            var primary = rows.FirstOrDefault(item => !item.NeedsPhoto);
            foreach (var chore in rows)
            {
                ChoreRows.Children.Add(ChoreRow(
                    chore, snapshot, sections, chore.Id == primary?.Id));
            }
        }
        // The divider shows only when there is at least one chore or bounty row.
        DayRule.Visibility = ChoreRows.Children.Count + BountyRows.Children.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Draws the count band in one of two ways: an amber minute countdown with a progress bar, or a
    /// status band without a bar.
    /// </summary>
    private void RenderCount(DashboardSnapshot snapshot, LocalResponse response,
        DashboardSnapshot reminders, string cluster)
    {
        var timeZone = reminders.Policy.TimeZoneIdentifier;
        var serverTime = reminders.ServerTime;
        var window = reminders.Current.Window;
        var zone = window == null ? "" : GatesCopy.ZoneName(window);
        // While protection is not configured there is never a countdown. Otherwise a chore
        // countdown takes precedence, and the zone countdown for the cluster is the fallback.
        var current = response.ProtectionMode == ProtectionMode.NotConfigured
            ? null
            : WarningLadder.ChoreCountdown(snapshot.Policy, snapshot.Current, snapshot.Chores, serverTime);
        var countdown = current?.Countdown
            ?? (response.ProtectionMode == ProtectionMode.NotConfigured ? null
                : WarningLadder.Countdown(reminders.Policy, reminders.Current, cluster, serverTime));

        if (countdown != null)
        {
            var next = reminders.Policy.NextDisplayWindow(serverTime);
            var closes = PolicyTime.Clock(countdown.ClosesAt, timeZone);
            Tint("Amber", "AmberTrack");
            EyebrowText.Text = current != null
                ? GatesCopy.WarningEyebrow(zone)
                : GatesCopy.ZoneCountingEyebrow(zone);
            CountText.Text = $"{countdown.MinutesRemaining} min";
            // The caption depends on the source. A chore countdown shows when the hold starts;
            // otherwise it shows the next window by name and start time if there is one, or else
            // the time left for the cluster.
            CountCaption.Text = current != null ? GatesCopy.HoldsAtShort(closes)
                : next != null
                    ? GatesCopy.LeftInZoneBefore(zone, GatesCopy.ZoneName(next), PolicyTime.Clock(next.Start, timeZone))
                    : GatesCopy.LeftForAt(cluster, closes);
            // The bar fills over a 15-minute scale. For example, 6 minutes gives 0.4, so the star
            // widths are 0.4 and 0.6; 20 minutes clamps to 1, a full bar.
            var share = Math.Clamp(countdown.MinutesRemaining / 15d, 0, 1);
            CountFill.Width = new GridLength(share, GridUnitType.Star);
            CountRest.Width = new GridLength(1 - share, GridUnitType.Star);
            CountBar.Visibility = Visibility.Visible;
            return;
        }

        var band = StatusBands.For(snapshot, response.ProtectionMode, response.FailedOpenReason, response.PasswordOff);
        // Open and Counting bands get their own colours; every other tone falls back to Muted on
        // Soft.
        var (tint, track) = band.Tone switch
        {
            BandTone.Open => ("Teal", "TealSoft"),
            BandTone.Counting => ("Amber", "AmberTrack"),
            _ => ("Muted", "Soft"),
        };
        Tint(tint, track);
        EyebrowText.Text = band.Eyebrow;
        CountText.Text = band.Count ?? "";
        // This must run after Tint, which always makes the count visible. With no count, the
        // caption shows the band title instead.
        CountText.Visibility = band.Count == null ? Visibility.Collapsed : Visibility.Visible;
        CountCaption.Text = band.Count != null ? band.CountCaption ?? "" : band.Title;
        CountBar.Visibility = Visibility.Collapsed;
    }

    // Amber is the accent — proper in place of red, never loud.
    private void Tint(string tint, string track)
    {
        // The eyebrow, count, icon and bar fill share the tint; the track brush paints only the
        // bar's background.
        EyebrowText.Foreground = CountText.Foreground = Paint(tint);
        EyebrowIcon.Stroke = Paint(tint);
        CountFillBar.Background = Paint(tint);
        CountBar.Background = Paint(track);
        CountText.Visibility = Visibility.Visible;
    }

    public void ShowAt(int screenX, int screenY)
    {
        // Creating the handle first lets PresentationSource return a composition target, so the
        // first DPI transform is real rather than the identity fallback.
        new WindowInteropHelper(this).EnsureHandle();
        // Window sizes and positions live in device-independent pixels, while
        // the screen reports raw pixels. Convert at both ends, and re-read the
        // scale once the window lands on its monitor.
        CompositionTarget? target() => PresentationSource.FromVisual(this)?.CompositionTarget;
        var deviceToDip = target()?.TransformFromDevice ?? Matrix.Identity;
        var screen = System.Windows.Forms.Screen.FromPoint(
            new System.Drawing.Point(screenX, screenY)).WorkingArea;
        // Never size past the monitor's work area, so the header and its close
        // button stay reachable: the body scrolls inside the panel instead.
        MaxHeight = Math.Max(160, deviceToDip.Transform(
            new Point(0, screen.Height)).Y - 16);
        // Show and UpdateLayout come first so the actual size is measured. The transform is then
        // read again for the monitor the window actually landed on.
        Show();
        UpdateLayout();
        var landedDeviceToDip = target()?.TransformFromDevice ?? Matrix.Identity;
        var anchor = landedDeviceToDip.Transform(new Point(screenX, screenY));
        var work = landedDeviceToDip.Transform(new Point(screen.Left, screen.Top));
        var workRight = landedDeviceToDip.Transform(new Point(screen.Right, screen.Bottom));
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : 0;
        // The window's bottom-right corner is placed at the anchor and then clamped into the work
        // area. Math.Max keeps the clamp's minimum no larger than its maximum, since Math.Clamp
        // throws otherwise. Example: anchor X 1900, width 360 and a work area of 0 to 1920 give
        // Left 1540.
        Left = Math.Clamp(anchor.X - width, work.X, Math.Max(work.X, workRight.X - width));
        Top = Math.Clamp(anchor.Y - height, work.Y, Math.Max(work.Y, workRight.Y - height));
        Activate();
    }

    private UIElement ChoreRow(
        ChoreOccurrence chore, DashboardSnapshot snapshot, ChoreSections sections, bool primary)
    {
        var timeZone = snapshot.Policy.TimeZoneIdentifier;
        var row = new DockPanel { Margin = new Thickness(10, 0, 6, 0), MinHeight = 36, LastChildFill = true };
        UIElement status;
        // A chore that needs a photo gets explanatory text instead of a button, so it can't be
        // checked from the tray.
        if (chore.NeedsPhoto)
        {
            // Naming the device keeps this row agreeing with the chores card,
            // which spells the line out — until the child has chosen one.
            status = new TextBlock
            {
                Text = GatesCopy.NoCamera(snapshot.PhotoDeviceName),
                FontSize = 12.5,
                MaxWidth = 150,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Right,
                Foreground = Paint("Muted"),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        else
        {
            var done = new Button
            {
                Content = primary
                    ? DashboardRows.IconText("CheckIcon", GatesCopy.ChoreCheckButton, "Paper", 13, 13, null, 6)
                    : (object)GatesCopy.ChoreCheckButton,
                Style = (Style)FindResource(primary ? "WinPrimaryButton" : "WinButton"),
                Height = 28,
                FontSize = 13,
                Padding = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(done, $"{GatesCopy.ChoreCheckButton}: {chore.Title}");
            // The button is passed along so the check can disable it while saving and enable it
            // again afterwards.
            done.Click += async (_, _) => await CheckAsync(chore.Id, done);
            status = done;
        }

        DockPanel.SetDock(status, Dock.Right);
        row.Children.Add(status);

        // Last night's chores show time overdue since OverdueSince, falling back to DueAt. Chores
        // due now show their timing. All others show the zone they must be done before and the
        // clock time.
        var due = chore.FromLastNight
            ? GatesCopy.OverdueSince(chore.OverdueSince ?? chore.DueAt, snapshot.ServerTime, timeZone)
            : sections.DueNow.Contains(chore)
                ? GatesCopy.ChoreWhen(chore, snapshot.ServerTime, timeZone)
                : $"{GatesCopy.ChoreDueBefore(GatesCopy.ZoneName(chore.Zone))} · {PolicyTime.Clock(chore.DueAt, timeZone)}";
        var label = new WrapPanel { Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(new TextBlock { Text = chore.Title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 6, 0) });
        label.Children.Add(new TextBlock { Text = due, FontSize = 12.5, Foreground = Paint("Muted") });
        row.Children.Add(label);
        return row;
    }

    // Clicking a bounty row opens the dashboard's Bounties tab, same as the
    // Bounties row itself.
    private UIElement BountyRow(BountyNotice notice)
    {
        var label = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(DashboardRows.Icon("StarIcon", "Teal", 14));
        label.Children.Add(new TextBlock { Text = notice.Title, Margin = new Thickness(10, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        // The tray line is preferred over the body, but the accessible name below always uses the
        // body.
        label.Children.Add(new TextBlock { Text = notice.TrayLine ?? notice.Body, FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Foreground = Paint(notice.DueSoon ? "Muted" : "Ink") });
        var button = new Button
        {
            Content = label,
            Style = (Style)FindResource("TrayRowButton"),
            Height = double.NaN,
            MinHeight = 32,
        };
        AutomationProperties.SetName(button, notice.Title + ". " + notice.Body);
        button.Click += Bounties_Click;
        return button;
    }

    private async Task CheckAsync(string choreId, Button button)
    {
        // Returning early here covers both a missing delegate and a second click while a check is
        // still pending.
        if (CheckChore == null || _checkingChore) return;
        _checkingChore = true;

        ActionStatusText.Text = "Saving your task…";
        button.IsEnabled = false;
        try
        {
            var response = await CheckChore(choreId);
            if (!response.Ok)
            {
                // On failure the window stays open with the error or offline text; the finally
                // block enables the button again.
                ActionStatusText.Text = response.Error ?? GatesCopy.ChoreOffline;
                return;
            }
            ActionStatusText.Text = "";
            // Ask the dashboard to refresh rather than trust local counters,
            // and hide the panel so that refresh repaints it.
            ChoreChecked?.Invoke(this, choreId);
            Hide();
        }
        catch
        {
            ActionStatusText.Text = GatesCopy.ChoreOffline;
        }
        finally
        {
            _checkingChore = false;
            button.IsEnabled = true;
        }
    }

    private static UIElement TextRow(string label, string value)
    {
        // With LastChildFill off, the label stays at its natural width on the left and the value
        // sits docked right.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 3), LastChildFill = false };
        var state = new TextBlock { Text = value, FontSize = 12.5, Foreground = Paint("Muted") };
        DockPanel.SetDock(state, Dock.Right);
        row.Children.Add(state);
        row.Children.Add(new TextBlock { Text = label });
        return row;
    }

    /// <summary>
    /// Brushes come from application resources by key; a missing key gives null from the indexer.
    /// </summary>
    private static Brush Paint(string key)
        => (Brush)Application.Current.Resources[key];

    private void OpenTempo_Click(object sender, RoutedEventArgs e)
    {
        // Each menu action hides the popup before raising its event, so the host can open other
        // windows without the popup on top.
        Hide();
        OpenTempoRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Checklist_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        ChecklistRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Bounties_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        BountiesRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Feedback_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        FeedbackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shows either the needs-update banner or the normal day content and restart row, never both.
    /// The build line is rewritten each time with the recommended-update suffix.
    /// </summary>
    private void RenderNeedsUpdate(LocalResponse response)
    {
        var needed = response.NeedsUpdate ? response.ClientUpdate : null;
        NeededContent.Visibility = NeededVersionText.Visibility = needed is null
            ? Visibility.Collapsed : Visibility.Visible;
        DayContent.Visibility = RestartRow.Visibility = needed is null
            ? Visibility.Visible : Visibility.Collapsed;
        BuildText.Text = $"build {BuildIdentity.BuildID}{GatesCopy.RecommendedSuffix(response.ClientUpdate, response.Update)}";
        if (needed is null) return;
        NeededEyebrowText.Text = GatesCopy.NeededEyebrow(needed);
        NeededTitleText.Text = GatesCopy.NeededTitle;
        NeededStateText.Text = GatesCopy.NeededTrayState(response.Update, DateTimeOffset.UtcNow);
        NeededHowText.Text = GatesCopy.NeededHow;
        NeededUpdateButton.Content = GatesCopy.UpdateNow;
        // The update button stays enabled except while the update is in the Downloading phase.
        NeededUpdateButton.IsEnabled = response.Update?.Phase != WindowsUpdatePhase.Downloading;
        NeededVersionText.Text = GatesCopy.VersionLine(BuildIdentity.Version, BuildIdentity.BuildID);
    }

    private void NeededUpdate_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        UpdateRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        // A persistent row means an update is ready to install, so the click hands off to the host
        // and closes the popup.
        if (_updateInstalls)
        {
            Hide();
            UpdateRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Otherwise the row shows the checking text and stays disabled until the next Update
        // recomputes its state.
        UpdateText.Text = GatesCopy.CheckingForUpdates;
        UpdateRow.IsEnabled = false;
        CheckForUpdatesRequested?.Invoke(this, EventArgs.Empty);
    }

    private void TurnOn_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        TurnScreenTimeOnRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Quit_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        QuitRequested?.Invoke(this, EventArgs.Empty);
    }
}
