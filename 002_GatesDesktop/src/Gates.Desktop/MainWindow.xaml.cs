/*
 * Drives the desktop window that shows the dashboard, the pairing screen, the own-plan page or a
 * forced-update page, all filled from LocalResponse replies fetched over the shared pipe client.
 * The constructor sets the shared labels from GatesCopy, creates the tray icon and the controllers
 * that take it, loads saved preferences, and hooks key, size, tray, session and renderer events. A
 * one-second timer started on Loaded calls RefreshAsync on each tick, and the Render methods then
 * set the text and visibility of each panel from the reply. Fields ending in ErrorUntil hold an
 * error message on screen until that moment passes. Vocabulary and pill placement are fetched
 * lazily from the pipe, and a failed fetch is cleared so a later refresh asks again.
 */
using Gates.Core;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Gates.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The one pipe client for this window, also handed to the indicator controller so both talk
    /// over the same connection.
    /// </summary>
    readonly GatesPipeClient _pipe = new();
    /// <summary>
    /// MinValue makes the first SyncPillPositionsAsync call ask at once; a failed ask resets it to
    /// MinValue.
    /// </summary>
    DateTimeOffset _pillPositionsAsked = DateTimeOffset.MinValue;
    /// <summary>
    /// Started only in the Loaded handler, so no refresh runs before the window exists on screen.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly PillPreferences _pillPreferences = new();
    readonly ChoreReopenWatch _reopenWatch = new();
    /// <summary>
    /// While the clock is before one of these stamps, the matching render method leaves the error
    /// text in place instead of writing the normal text over it.
    /// </summary>
    DateTimeOffset _neededErrorUntil = DateTimeOffset.MinValue;
    DateTimeOffset _updateErrorUntil = DateTimeOffset.MinValue;
    DateTimeOffset _pairingErrorUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// Stays Unknown until RenderProtection copies the mode from the first reply.
    /// </summary>
    ProtectionMode _protectionMode = ProtectionMode.Unknown;
    BorderAppearance _borderAppearance = BorderAppearance.Default;
    readonly WarningAudio _warningAudio = new();
    WarningAudioSettings _warningAudioSettings = WarningAudioSettings.Default;
    int _firstRunStart = ReminderPlan.DefaultStart;

    public MainWindow()
    {
        // Must run first: every named control assigned below is created here.
        InitializeComponent();
        // The copy doctrine's words for the shared controls, set once, in C#.
        FeedbackText.Text = GatesCopy.FeedbackButton;
        AutomationProperties.SetName(FeedbackButton, GatesCopy.FeedbackButton);
        PairingFeedbackButton.Content = GatesCopy.FeedbackButton;
        StartupFeedbackButton.Content = GatesCopy.FeedbackButton;
        WebsiteCodePrompt.Text = GatesCopy.WebsiteCodePrompt;
        UseWebsiteCodeButton.Content = GatesCopy.UseWebsiteCode;
        NoWebsiteCodeText.Text = GatesCopy.NoWebsiteCode;
        AutomationProperties.SetName(WebsiteCodeBox, GatesCopy.WebsiteCodePrompt);
        ShowLogButton.Content = GatesCopy.LogShow;
        SettingsText.Text = GatesCopy.SettingsAndTroubleshooting;
        AutomationProperties.SetName(SettingsPanel, GatesCopy.SettingsAndTroubleshooting);
        SettingsTitle.Text = GatesCopy.SettingsAndTroubleshooting;
        SettingsCloseButton.Content = GatesCopy.Close;
        InitializeSettingsTabs();
        // The window is clamped to the screen before any layout runs.
        FitToWorkArea();
        BorderHeading.Text = GatesCopy.BorderHeading;
        BorderHelp.Text = GatesCopy.BorderHelp;
        ShowTimerBox.Content = GatesCopy.ShowDesktopTimer;
        SeeingHeading.Text = GatesCopy.SeeingHeading;
        RestartText.Text = GatesCopy.RestartTempo;
        BandRestartText.Text = GatesCopy.RestartTempo;
        GuideLink.Content = GatesCopy.GettingStarted;
        TestingHeading.Text = GatesCopy.TestingHeading;
        TestingNoteText.Text = GatesCopy.TestingNote;
        TestingButton.Content = GatesCopy.PcControl;
        TestingButton.ToolTip = GatesCopy.PcControlHint;
        BandTurnOnButton.Content = GatesCopy.PcTurnOnNow;
        FromLastNightHeading.Text = GatesCopy.ChoreFromLastNight;
        DueNowHeading.Text = GatesCopy.DueNowHeading;
        ChoresHeading.Text = GatesCopy.LaterToday;
        foreach (var plus in new[] { DueNowAddTask, LaterAddTask })
        {
            plus.Content = DashboardRows.IconText("PlusIcon", GatesCopy.SendTask.AddTask, "Teal", 14, 13, "Teal", 6);
            AutomationProperties.SetName(plus, GatesCopy.SendTask.AddTask);
        }
        NothingDueText.Text = GatesCopy.NothingDueNow;
        BuildText.Text = GatesCopy.VersionLine(BuildIdentity.Version, BuildIdentity.BuildID);
        // With no reply yet, the strip is drawn from the build's own channel and build ID alone.
        RenderChannelStrip(null);
        CheckUpdatesLink.Content = GatesCopy.CheckForUpdates;
        PlanFirstRunTitle.Text = GatesCopy.Plan.FirstRun;
        PlanFirstRunLabel.Text = GatesCopy.Plan.StartLabel;
        PlanFirstRunSave.Content = GatesCopy.Plan.Save;
        PlanFirstRunNote.Text = GatesCopy.Plan.AllChoresNote;
        PlanFooterLink.Content = GatesCopy.Plan.FooterLink;
        PlanStartLabel.Text = GatesCopy.Plan.StartLabel;
        PlanTodayLabel.Text = GatesCopy.Plan.Today;
        PlanDoneNote.Text = GatesCopy.Plan.DoneStopsRest;
        PlanAllNote.Text = GatesCopy.Plan.AllChoresNote;
        PlanCancelButton.Content = GatesCopy.Plan.Cancel;
        PlanSaveButton.Content = GatesCopy.Plan.Save;
        // Zero available bounties until the first snapshot supplies the real count.
        RenderPages(0);
        // The tray icon is built before the notification and indicator controllers, which all take
        // it; it uses the executable's own icon and falls back to the system Information icon when
        // extraction returns null.
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Information,
            Text = GatesCopy.TrayName,
            Visible = true
        };
        _reminderNotifications = new ReminderNotificationController(_tray);
        // Two instances of the same controller type, each writing its own receipts file, so bounty
        // receipts and sent-task receipts stay apart.
        _bountyNotifications = new BountyNotificationController(_tray, "bounty-receipts.json");
        _sentTaskNotifications = new BountyNotificationController(_tray, "sent-task-receipts.json");
        // The indicator gets RefreshAsync as a callback so it can make the window fetch a fresh
        // reply.
        _indicators = new IndicatorController(_pipe, RefreshAsync);
        _indicators.ConfigurePill(_pillPreferences);
        _indicators.PillDisableRequested += (_, _) =>
        {
            SetPillEnabled(false);
        };
        RenderPillPreference();
        _indicators.CompositionFailed += (_, _) => CompositionBorderStatus.Text = "The overlay could not run. Using safe rendering automatically. Turn Safe rendering on, then off, to retry.";
        // The checkbox is labelled Safe rendering, so it shows the inverse of the stored
        // composition preference: checked means the composition border is off.
        _compositionBorderEnabled = CompositionPreferences.Enabled();
        _indicators.SetCompositionEnabled(_compositionBorderEnabled);
        CompositionBorderBox.IsChecked = !_compositionBorderEnabled;
        _indicators.ChecklistRequested += async (_, _) => await OpenChecklistAsync();
        // A chore ticked off in the indicator is suppressed in reminder notifications.
        _indicators.ChoreChecked += (_, choreId) => _reminderNotifications.SuppressChore(choreId);
        _indicators.NotifyParentRequested += (_, cluster) =>
            OpenNotifyParent(NotifyParentFrom.WhileOpen, _lastForeground, cluster);
        _timerHidden = TimerPreferences.Hidden();
        _indicators.SetTimerHidden(_timerHidden);
        // Like the safe-rendering box, this box is the inverse of the stored value: checked means
        // the timer is shown.
        ShowTimerBox.IsChecked = !_timerHidden;
        // BeginInvoke posts the status text to the UI thread, so the handler works whichever
        // thread raises the failure.
        _warningAudio.PlaybackFailed += message => Dispatcher.BeginInvoke(
            () => WarningAudioStatus.Text = message);
        _warningAudioSettings = SoundPreferences.Load();
        _indicators.ConfigureAudio(_warningAudio, _warningAudioSettings);
        WarningSoundPicker.ItemsSource = Enum.GetValues<WarningSystemSound>();
        RenderWarningAudio();
        BuildThemeChoices();
        RenderAppearanceChoices();
        ((App)Application.Current).Appearance.Changed += AppearanceUpdated;
        // The app-wide Appearance object outlives this window, so the handler is removed on Closed
        // so that object no longer holds the window.
        Closed += (_, _) => ((App)Application.Current).Appearance.Changed -= AppearanceUpdated;
        _borderAppearance = BorderPreferences.Load();
        _indicators.SetAppearance(_borderAppearance);
        RenderBorderChoices();
        // NotifyIcon events are WinForms events; Dispatcher.Invoke runs ShowDashboard on the WPF
        // thread.
        _tray.DoubleClick += (_, _) => Dispatcher.Invoke(ShowDashboard);
        _tray.BalloonTipClicked += (_, _) =>
        {
            // Only the sent-task notification opens the dashboard.
            if (_sentTaskBalloon is not null && _tray.BalloonTipTitle == _sentTaskBalloon)
                Dispatcher.Invoke(ShowDashboard);
        };
        // Ending the session: await the shutdown announcement a short moment,
        // and never hold the sign-out longer.
        Application.Current.SessionEnding += (_, _) =>
        {
            // Task.Run keeps the announcement's continuations off the UI thread, so blocking that
            // thread with Wait does not stall them; Wait returns after one second whether or not
            // the task is done, and a fault inside that second surfaces as an AggregateException
            // that is dropped.
            try { Task.Run(() => AnnounceEndingAsync()).Wait(TimeSpan.FromSeconds(1)); }
            catch (AggregateException) { }
        };
        _tray.MouseUp += Tray_MouseUp;
        _fallbackMenu = new System.Windows.Forms.ContextMenuStrip();
        _fallbackMenu.Items.Add("Open Time Gates", null, (_, _) => Dispatcher.Invoke(ShowDashboard));
        _fallbackMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        _fallbackMenu.Items.Add("Restart Time Gates", null, (_, _) => Dispatcher.Invoke(QuitTempo));
        SizeChanged += (_, _) =>
        {
            // The pairing panel leaves 210 px for the rest of the window but never drops below
            // 140: a 600 px window gives 390, a 300 px window gives 140.
            PairingPanel.MaxHeight = Math.Max(140, ActualHeight - 210);
            ApplyLayout();
        };
        Dashboard.SizeChanged += (_, _) => FitPage();
        PageRoot.SizeChanged += (_, _) => ApplyLayout();
        // PreviewKeyDown tunnels, so these keys are seen before the focused control; the plan
        // layer is tested before the settings layer, so with both open Escape closes the plan
        // first.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && PlanLayer.Visibility == Visibility.Visible)
            {
                ClosePlan();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && PlanLayer.Visibility == Visibility.Visible)
            {
                // Enter saves the plan by calling the Save click handler directly with a fresh
                // RoutedEventArgs.
                PlanSave_Click(PlanSaveButton, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && SettingsLayer.Visibility == Visibility.Visible)
            {
                CloseSettings();
                e.Handled = true;
            }
            else if (e.Key == Key.Tab && SettingsLayer.Visibility == Visibility.Visible &&
                     Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
                     TryCycleSettingsTab(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)))
            {
                // Ctrl+Tab / Ctrl+Shift+Tab walk the settings tabs in either
                // direction.
                e.Handled = true;
            }
        };
        OwnPlanPage.PauseRequested += (_, _) =>
        {
            // _own may be null when own-plan mode has not started; after a pause the page is
            // redrawn from the last reply rather than waiting for the next tick.
            _own?.Pause(DateTimeOffset.UtcNow);
            if (_response is not null) RenderOwn(_response);
        };
        OwnPlanPage.SettingsRequested += (_, _) => OpenSettings();
        OwnPlanPage.FeedbackRequested += (_, _) => ShowBugReport("dashboard");
        // The themed page renders once its renderer is ready.
        ThemedDashboard.ActionRequested += (_, request) => HandleThemedDashboardAction(request);
        ThemedDashboard.RendererReady += (_, _) =>
        {
            // Nothing is drawn until a reply carrying a snapshot has been received.
            if (_response?.Snapshot is { } shownSnapshot)
                RenderThemedDashboardAsync(shownSnapshot, _response);
        };
        ThemedDashboard.RendererFailed += (_, _) =>
        {
            // On renderer failure the flag is recorded and the appearance choices are redrawn; the
            // classic dashboard then takes over only when the machine is paired, own-plan mode is
            // not known to be on, and no forced update is needed.
            _themedDashboardFailed = true;
            RenderAppearanceChoices();
            ThemedDashboard.Visibility = Visibility.Collapsed;
            if (_response?.Paired == true && _ownMode != true && _response.NeedsUpdate != true)
                Dashboard.Visibility = Visibility.Visible;
        };
        _timer.Tick += Update_Tick;
        PresenceObserver.Start();
        // The timer starts first, then one refresh runs at once so the first data does not wait a
        // full tick.
        Loaded += async (_, _) => { _timer.Start(); await RefreshAsync(); };
        Closing += Window_Closing;
        var app = (App)Application.Current;
        // Both testing sources redraw the same PC-control button; the call below draws it once for
        // the starting state.
        app.Testing.StateChanged += RenderPcControl;
        app.RelayTesting.StateChanged += RenderPcControl;
        RenderPcControl();
    }

    /// <summary>
    /// Cancels any running composition test; the seeing section is redrawn from the last shown
    /// snapshot and reply only when it was unfolded, and only if both are present.
    /// </summary>
    void EndSettingsSession()
    {
        _compositionTest?.Cancel();
        if (!_seeingUnfolded) return;
        _seeingUnfolded = false;
        if (_seeingSnapshot is { } snapshot && _seeingResponse is { } response)
            RenderSeeing(snapshot, response);
    }

    /// <summary>
    /// Each side is capped at the locked size and at the work area, then raised to the minimum.
    /// With a work area narrower than LockedWidth, the window takes the work-area width, unless
    /// that is below MinWidth, in which case MinWidth wins.
    /// </summary>
    void FitToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        Width = Math.Max(MinWidth, Math.Min(LockedWidth, workArea.Width));
        Height = Math.Max(MinHeight, Math.Min(LockedHeight, workArea.Height));
    }

    async void Update_Tick(object? sender, EventArgs e)
    {
        // No refresh runs once the window is quitting.
        if (_quitting) return;
        await RefreshAsync();
    }

    // The tile pill's placement is asked for at most once an hour; a failed
    // ask is retried on the next refresh.
    async Task SyncPillPositionsAsync()
    {
        // For example, after an ask at 10:00, every call before 11:00 returns here; the stamp is
        // set before the await, so refreshes that overlap the request do not send a second ask.
        if (DateTimeOffset.UtcNow - _pillPositionsAsked < TimeSpan.FromHours(1)) return;
        _pillPositionsAsked = DateTimeOffset.UtcNow;
        try
        {
            var positions = (await _pipe.SendAsync(new { command = "pillPositions" })).PillPositions;
            if (positions is not null)
            {
                // The position string is read as UTF-8 bytes; a null parse result leaves the
                // current placement untouched.
                var seeds = PillPlacement.Parse(Encoding.UTF8.GetBytes(positions));
                if (seeds is not null) PillPlacement.UseSeeds(seeds);
            }
        }
        catch (Exception) { _pillPositionsAsked = DateTimeOffset.MinValue; }
    }

    // The language this Windows is written in now.
    internal static string LanguageTag => CultureInfo.CurrentUICulture.Name;

    async Task SyncVocabularyAsync(string? tag)
    {
        // Returns early when no tag is given, the tag is already in use, or it was already asked
        // for; the asked tag is recorded before the await so overlapping refreshes do not repeat
        // the request.
        if (tag is null || tag == Vocabulary.Current.ETag || tag == _vocabularyTagAsked) return;
        _vocabularyTagAsked = tag;
        // The vocabulary bundled with this build never touches the pipe.
        if (tag == Vocabulary.Bundled.ETag)
        {
            Vocabulary.Use(Vocabulary.Bundled);
            return;
        }
        try
        {
            var response = await _pipe.SendAsync(new { command = "vocabulary" });
            if (response.Vocabulary is { } json)
            {
                // A reply that fails to parse leaves the current vocabulary in place and keeps the
                // tag marked as asked, so only an exception, which clears the mark, makes the same
                // tag be fetched again.
                var vocabulary = Gates.Core.Vocabulary.TryParse(
                    Encoding.UTF8.GetBytes(json), response.VocabularyTag,
                    response.VocabularyLanguage);
                if (vocabulary is not null) Gates.Core.Vocabulary.Use(vocabulary);
            }
        }
        catch (Exception) { _vocabularyTagAsked = null; }
    }

    void RenderOwn(LocalResponse response)
    {
        var now = DateTimeOffset.UtcNow;
        // The own-plan controller is created on the first own-plan reply; the tray text and hidden
        // kid-only settings are set up just that once.
        if (_own is null)
        {
            _own = new OwnPlanController(_tray);
            _own.OpenTempoRequested += (_, _) => ShowDashboard();
            _own.FeedbackRequested += (_, _) => { ShowDashboard(); ShowBugReport("dashboard"); };
            _tray.Text = "Time Gates";
            HideKidOnlySettings();
        }
        RenderUpdate(response.Update, now);
        PairingPanel.Visibility = response.Paired ? Visibility.Collapsed : Visibility.Visible;
        Dashboard.Visibility = Visibility.Collapsed;
        ThemedDashboard.Visibility = Visibility.Collapsed;
        OwnPlanPage.Visibility = response.Paired ? Visibility.Visible : Visibility.Collapsed;
        RenderPairing(response.Pairing, response.PairingQrCode);
        // Unpaired, the controller receives null and the pairing panel shows instead of the
        // own-plan page.
        _own.Update(response.Paired ? response.OwnPlan : null, now);
        OwnPlanPage.Render(response.OwnPlan, _own.Choices, now);
        if (response.Paired && response.OwnPlan is { } own)
            _reminderNotifications.Update("calendar/" + own.PlanId, own.CalendarReminders, now);
    }

    void RenderUpdate(WindowsUpdateNotice? update, DateTimeOffset now)
    {
        (string label, bool enabled, bool install) row = GatesCopy.UpdateRow(update, _response?.UpdateCheck, now);
        CheckUpdatesLink.Content = row.label;
        CheckUpdatesLink.IsEnabled = row.enabled;
        BuildText.Text = GatesCopy.VersionLine(BuildIdentity.Version, BuildIdentity.BuildID) + GatesCopy.RecommendedSuffix(_response?.ClientUpdate, update);
        UpdatePanel.Visibility = update is null ? Visibility.Collapsed : Visibility.Visible;
        if (update is null) return;
        // While an update error is held, the banner keeps the error text and is not rewritten.
        if (now >= _updateErrorUntil)
        {
            UpdateText.Text = GatesCopy.UpdateBanner(update, now);
            if (_restartWatcherUnavailable)
                UpdateText.Text += " Restart Time Gates after the update completes.";
        }
        InstallUpdateButton.Content = GatesCopy.UpdateNow;
        InstallUpdateButton.Visibility = update.Phase == WindowsUpdatePhase.ReadyForInstall ? Visibility.Visible : Visibility.Collapsed;
        // Arm the watcher once per notice, not on every refresh.
        if (_armedUpdateBuild != update.BuildId && update.Phase is WindowsUpdatePhase.Downloading or WindowsUpdatePhase.ReadyForInstall)
        {
            _restartWatcherUnavailable = false;
            _armedUpdateBuild = update.BuildId;
            try
            {
                UpdateRestartWatcher.Arm();
            }
            catch
            {
                _restartWatcherUnavailable = true;
                // The hint is appended here for the current refresh; later refreshes rebuild the
                // banner and add the hint again through the flag.
                UpdateText.Text += " Restart Time Gates after the update completes.";
            }
        }
        // The tray balloon shows once per build, when it reaches ReadyForInstall, with an 8-second
        // timeout.
        if (_notifiedUpdateBuild != update.BuildId && update.Phase == WindowsUpdatePhase.ReadyForInstall)
        {
            _tray.BalloonTipTitle = GatesCopy.UpdateReadyTitle;
            _tray.BalloonTipText = GatesCopy.UpdateBanner(update, now);
            _tray.ShowBalloonTip(8_000);
            _notifiedUpdateBuild = update.BuildId;
        }
    }

    void RenderNeedsUpdate(LocalResponse response)
    {
        // The page shows only when a forced update is needed and the minimum client version is
        // known; otherwise it is just hidden.
        if (!response.NeedsUpdate || response.ClientUpdate is not { } minimum)
        {
            NeedsUpdatePage.Visibility = Visibility.Collapsed;
            return;
        }
        var now = DateTimeOffset.UtcNow;
        Dashboard.Visibility = Visibility.Collapsed;
        ThemedDashboard.Visibility = Visibility.Collapsed;
        OwnPlanPage.Visibility = Visibility.Collapsed;
        PairingPanel.Visibility = Visibility.Collapsed;
        UpdatePanel.Visibility = Visibility.Collapsed;
        // Settings are closed so they cannot sit over the forced-update page.
        if (SettingsLayer.Visibility == Visibility.Visible) CloseSettings();
        NeedsUpdatePage.Visibility = Visibility.Visible;
        NeededEyebrowText.Text = GatesCopy.NeededEyebrow(minimum);
        NeededTitleText.Text = GatesCopy.NeededTitle;
        NeededBodyText.Text = GatesCopy.NeededBody;
        if (now >= _neededErrorUntil)
            NeededUpdaterText.Text = GatesCopy.NeededUpdater(response.Update, now) + " " + GatesCopy.NeededHow;
        NeededUpdateButton.Content = GatesCopy.UpdateNow;
        // Disabled only while downloading; a missing update notice leaves the button enabled,
        // since null is not Downloading.
        NeededUpdateButton.IsEnabled = response.Update?.Phase != WindowsUpdatePhase.Downloading;
        NeededStatusText.Text = GatesCopy.StatusLine(response.LastSyncedAt, now, response.ProtectionMode, response.Snapshot?.Policy.DontBlock == true, response.FailedOpenReason);
        // The icon shows only when the status line is exactly the protection-on text.
        NeededStatusIcon.Visibility = NeededStatusText.Text == GatesCopy.ProtectionOn ? Visibility.Visible : Visibility.Collapsed;
        NeededVersionText.Text = GatesCopy.VersionLine(BuildIdentity.Version, BuildIdentity.BuildID);
    }

    void RenderChannelStrip(LocalResponse? response)
    {
        var look = ChannelStrip.For(response?.ServedChannel, BuildIdentity.ReleaseChannel, BuildIdentity.BuildID);
        ChannelStripBar.Visibility = look is null ? Visibility.Collapsed : Visibility.Visible;
        // Colours and the automation name are rebuilt only when the strip's text changes;
        // ColorConverter parses each colour string into a brush colour.
        if (look is null || ChannelStripText.Text == look.Text) return;
        ChannelStripText.Text = look.Text;
        ChannelStripBar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(look.Background));
        ChannelStripText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(look.Foreground));
        AutomationProperties.SetName(ChannelStripBar, look.Text);
    }

    void RenderProtection(LocalResponse response)
    {
        _protectionMode = response.ProtectionMode;
        // The PC-control button is hidden in ResetRequired; in TestingDisabled it offers turning
        // protection back on and has no tooltip.
        TestingButton.Visibility = response.ProtectionMode == ProtectionMode.ResetRequired ? Visibility.Collapsed : Visibility.Visible;
        bool off = response.ProtectionMode == ProtectionMode.TestingDisabled;
        TestingButton.Content = off ? GatesCopy.PcTurnOnNow : GatesCopy.PcControl;
        TestingButton.ToolTip = off ? null : GatesCopy.PcControlHint;
    }

    void RenderPairing(PairingDisplay? pairing, string? qrCode)
    {
        // Once any pairing has been shown, a later empty reply reports that the request ended
        // instead of showing a blank status.
        if (pairing is not null) _pairingStarted = true;
        PairingPhrase.Text = pairing?.MatchPhrase ?? "";
        _pairingLink = pairing?.VerificationUri;
        PairingLinkButton.Visibility = pairing is null ? Visibility.Collapsed : Visibility.Visible;
        // Minutes left are rounded up and floored at zero: 4 min 10 s left shows 5 min, an expired
        // code shows 0. Without a pairing, a held error keeps the current text; otherwise the
        // ended message shows after a started pairing, else nothing.
        PairingStatusText.Text = pairing is not null
            ? $"Waiting for approval · expires in {Math.Max(0, (int)Math.Ceiling((pairing.ExpiresAt - DateTimeOffset.UtcNow).TotalMinutes))} min · {pairing.ExpiresAt.ToLocalTime():HH:mm}"
            : DateTimeOffset.UtcNow < _pairingErrorUntil ? PairingStatusText.Text
            : _pairingStarted ? "That request ended. Start pairing again to get a new code." : "";
        StartPairingButton.Visibility = pairing is null ? Visibility.Visible : Visibility.Collapsed;
        PairingQrPanel.Visibility = qrCode is null ? Visibility.Collapsed : Visibility.Visible;
        if (pairing is null || qrCode is null)
        {
            PairingQr.Source = null;
            _renderedPairingId = null;
            return;
        }
        // The QR image is decoded only when the pairing ID changes, not on every refresh.
        if (_renderedPairingId != pairing.PairingId)
        {
            using var stream = new MemoryStream(Convert.FromBase64String(qrCode));
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the stream can be disposed when
            // this block ends; Freeze makes the bitmap unchangeable and usable across threads.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            PairingQr.Source = image;
            _renderedPairingId = pairing.PairingId;
        }
    }

    void Render(DashboardSnapshot snapshot, LocalResponse response)
    {
        // The status band is computed first because RenderChores takes it as well as RenderBand;
        // RenderPages gets the snapshot's available bounty count.
        _band = StatusBands.For(snapshot, response.ProtectionMode, response.FailedOpenReason, response.PasswordOff);
        Title = GatesCopy.WindowTitle(snapshot.KidName);
        RenderBand(_band);
        RenderParentSignIn(snapshot);
        RenderStatusLine(response);
        _renderedSnapshot = snapshot;
        RenderPlan(snapshot);
        RenderChores(snapshot, _band);
        RenderScreenTime(snapshot, response);
        RenderPages(snapshot.Bounties.AvailableCount);
        RenderSeeing(snapshot, response);
    }
}
