using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Gates.Core;
using Gates.Desktop.Testing;
using WinForms = System.Windows.Forms;

namespace Gates.Desktop;

// The hub that keeps every surface current, and the members the other partials call.
public partial class MainWindow
{
    private const string ServiceUnavailable = "Time Gates cannot reach its Windows service. Trying again…";

    // Asks the service for the whole status with the app in front, then pushes it into every surface.
    // One refresh at a time; a failed ask says so and the next tick tries again.
    private async Task RefreshAsync()
    {
        if (_quitting || _updating) return;
        _updating = true;
        try
        {
            var foreground = ForegroundObserver.Current();
            // While the gate shows, its own windows stand for the app it holds.
            if (_overlay is { IsVisible: true } && foreground?.ProcessId == Environment.ProcessId)
                foreground = _heldApp;
            // An app chosen from the gate while this ask is out makes its answer stale.
            var revision = _foregroundRevision;
            LocalResponse? response = null;
            try
            {
                response = await _pipe.SendAsync(new
                {
                    command = "snapshot",
                    foreground = foreground is null ? null : new
                    {
                        name = foreground.Name,
                        publisher = foreground.Publisher,
                        executable = foreground.Executable,
                        processId = foreground.ProcessId,
                    },
                    away = PresenceObserver.IsAway(),
                    language = LanguageTag,
                });
                if (!response.Ok) throw new InvalidOperationException(response.Error ?? ServiceUnavailable);
            }
            catch (Exception error)
            {
                if (!_serviceUnavailable)
                    DesktopLog.Warning("Gates.Desktop.MainWindow", "The Time Gates service is unavailable", error);
                _serviceUnavailable = true;
                StatusLineText.Text = response?.Error ?? ServiceUnavailable;
                StatusIcon.Visibility = Visibility.Collapsed;
                StatusLine.Visibility = Visibility.Visible;
                ThemedDashboard.ShowStatus(StatusLineText.Text);
                return;
            }
            _serviceUnavailable = false;
            if (revision != _foregroundRevision) return;
            _lastForeground = foreground;
            RunRelayCommand(response.RelayCommand);
            await ShowResponseAsync(response);
        }
        finally
        {
            _updating = false;
        }
    }

    private async Task ShowResponseAsync(LocalResponse response)
    {
        var now = DateTimeOffset.UtcNow;
        if (response.ReplacesAccount(_response, _renderedSnapshot))
        {
            _reminderNotifications.ClearAccount();
            _bountyNotifications.ClearAccount();
            _sentTaskNotifications.ClearAccount();
            CloseEmbeddedPage();
            _renderedSnapshot = null;
            await ClearAccountBrowserDataAsync();
        }
        _response = response;
        _ownMode = response.OwnMode;
        var appearance = ((App)Application.Current).Appearance;
        if (response.Appearance is { } seed && !appearance.Seed(seed) && !_appearanceSeedFailed)
        {
            _appearanceSeedFailed = true;
            DesktopLog.Warning("Gates.Desktop.MainWindow", $"The service names an unknown appearance \"{seed}\"");
        }
        RenderChannelStrip(response);
        RenderProtection(response);
        if (response.OwnMode)
        {
            RenderOwn(response);
        }
        else
        {
            RenderUpdate(response.Update, now);
            _own?.Update(null, now);
            OwnPlanPage.Visibility = Visibility.Collapsed;
            PairingPanel.Visibility = response.Paired ? Visibility.Collapsed : Visibility.Visible;
            RenderPairing(response.Pairing, response.PairingQrCode);
            if (response.Paired && response.Snapshot is { } snapshot)
            {
                Render(snapshot, response);
                await UpdateChorePhotoAsync(response.ChorePhoto);
                await RenderThemedDashboardAsync(snapshot, response);
                ThemedDashboard.ShowStatus(StatusLineText.Text, ActionStatusText.Text);
                ShowBalloons(snapshot);
            }
            else
            {
                Dashboard.Visibility = Visibility.Collapsed;
                ThemedDashboard.Visibility = Visibility.Collapsed;
            }
        }
        RenderNeedsUpdate(response);
        RenderGate(response);
        RenderIndicators(response);
        if (_trayMenu is { IsVisible: true }) _trayMenu.Update(response);
        await SyncVocabularyAsync(response.VocabularyTag);
        await SyncPillPositionsAsync();
        if (!_readyAnnounced)
        {
            // The service counts a crash before this as a failed start.
            try
            {
                await _pipe.SendAsync(new { command = "desktopReady" });
                _readyAnnounced = true;
            }
            catch (Exception) { }
        }
    }

    // The lock screen shows while the decision holds, and is created once, with its events.
    private void RenderGate(LocalResponse response)
    {
        if (response.Decision is { Reason: not GateReason.None })
        {
            _heldApp = _lastForeground;
            if (_overlay is null)
            {
                _overlay = new OverlayWindow(_pipe, SetTestingDisabledAsync);
                _overlay.ForegroundActivated += async (_, _) =>
                {
                    _foregroundRevision++;
                    await RefreshAsync();
                };
                _overlay.ChoreChecked += async (_, choreId) =>
                {
                    _reminderNotifications.SuppressChore(choreId);
                    await RefreshAsync();
                };
                _overlay.QuitRequested += (_, _) => QuitTempo();
                _overlay.OpenTempoRequested += (_, _) =>
                {
                    _overlay?.Hide();
                    ShowDashboard();
                };
                _overlay.NotifyParentRequested += RequestNotifyParent;
            }
            _overlay.Update(response, _heldApp);
            _overlay.ShowGate();
        }
        else if (_overlay is { IsVisible: true, IsReporting: false })
        {
            _overlay.Hide();
            if (!NotifyNeedsAction(false)) CloseNotifyWindow();
        }
    }

    // The countdown tile, pill and border, while no gate covers the screen.
    private void RenderIndicators(LocalResponse response)
    {
        if (response is not { Paired: true, OwnMode: false, NeedsUpdate: false, Snapshot: { } snapshot }
            || _overlay is { IsVisible: true })
        {
            _indicators.Hide();
            return;
        }
        var cluster = response.CurrentCluster ?? "other";
        var due = snapshot.Chores.FirstOrDefault(chore => chore.IsOutstanding && chore.IsDueForReminder);
        if (response.ProtectionMode == ProtectionMode.TestingDisabled && response.PasswordOff is { } off)
            _indicators.UpdateReturn(snapshot, off, cluster);
        else if (due is not null && (response.ProtectionMode != ProtectionMode.Active || WarningLadder.ChoreCountdown(
                     snapshot.Policy, snapshot.Current, snapshot.Chores, snapshot.ServerTime) is null))
            _indicators.UpdateChoreReminder(snapshot, due, snapshot.Policy.DontBlock);
        else if (response.ProtectionMode == ProtectionMode.Active)
            _indicators.Update(snapshot, cluster, response.SnoozeUntil, remindersOnly: snapshot.Policy.DontBlock);
        else
            _indicators.Hide(forgetCountdown: true);
    }

    // Reminder, reopened-chore, bounty and sent-task balloons; each is announced once.
    private void ShowBalloons(DashboardSnapshot snapshot)
    {
        var zone = snapshot.Policy.TimeZoneIdentifier;
        _reminderNotifications.Update("kid/" + snapshot.Policy.KidId, snapshot.Reminders, snapshot.ServerTime, zone);
        foreach (var chore in _reopenWatch.Update(snapshot.Chores, snapshot.ServerTime))
            _reminderNotifications.NotifyReopened(chore, WarningLadder.NextChoreHold(snapshot.Policy, chore, snapshot.ServerTime), zone);
        var alerts = snapshot.NotificationPreferences;
        _bountyNotifications.Update(BountyNotices.For(snapshot), snapshot.ServerTime, alerts.BountyUpdates);
        if (_sentTaskNotifications.Update(SendTask.Notices(snapshot), snapshot.ServerTime, alerts.Sent) is { } sent)
            _sentTaskBalloon = sent.Title.Length <= 63 ? sent.Title : sent.Title[..63];
    }

    private void ShowDashboard()
    {
        if (!IsVisible) DesktopUsage.Record(UsageBeacons.WindowOpen);
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    // "Restart Time Gates": the service hears a restart, not a crash, and Wednesday starts the desktop again.
    private void QuitTempo()
    {
        if (_quitting) return;
        _quitting = true;
        _timer.Stop();
        try { Task.Run(() => _pipe.SendAsync(new { command = TempoEnds.DesktopRestart })).Wait(TimeSpan.FromSeconds(1)); }
        catch (AggregateException) { }
        _overlay?.PrepareToQuit();
        CloseNotifyWindow();
        CloseEmbeddedPage();
        _indicators.Close();
        _trayMenu?.Close();
        _tray.Visible = false;
        _tray.Dispose();
        ThemedDashboard.Dispose();
        Application.Current.Shutdown();
    }

    // Closing only hides the window; the app stays in the tray.
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_quitting) return;
        e.Cancel = true;
        if (SettingsLayer.Visibility == Visibility.Visible) CloseSettings();
        Hide();
    }

    private Task AnnounceEndingAsync() => _pipe.SendAsync(new { command = "sessionEnding" });

    private void Tray_MouseUp(object? sender, WinForms.MouseEventArgs e)
    {
        if (_ownMode == true)
        {
            ShowDashboard();
            return;
        }
        var at = WinForms.Control.MousePosition;
        if (_trayPopupFailed || _response is not { } response)
        {
            _fallbackMenu.Show(at);
            return;
        }
        try
        {
            if (_trayMenu is null)
            {
                _trayMenu = new TrayMenuWindow { CheckChore = choreId => _pipe.SendAsync(new { command = "checkChore", choreId }) };
                _trayMenu.OpenTempoRequested += (_, _) => ShowDashboard();
                _trayMenu.ChecklistRequested += async (_, _) => await OpenChecklistAsync();
                _trayMenu.BountiesRequested += async (_, _) => await OpenBountiesAsync();
                _trayMenu.FeedbackRequested += (_, _) =>
                {
                    ShowDashboard();
                    ShowBugReport("dashboard");
                };
                _trayMenu.QuitRequested += (_, _) => QuitTempo();
                _trayMenu.TurnScreenTimeOnRequested += async (_, _) => await ReportAsync(TurnScreenTimeOnAsync);
                _trayMenu.UpdateRequested += async (_, _) => await ReportAsync(() => SendUpdateAsync("installUpdate"));
                _trayMenu.CheckForUpdatesRequested += async (_, _) => await ReportAsync(() => SendUpdateAsync("checkForUpdates"));
                _trayMenu.ChoreChecked += async (_, choreId) =>
                {
                    _reminderNotifications.SuppressChore(choreId);
                    await RefreshAsync();
                };
            }
            _trayMenu.Update(response);
            _trayMenu.ShowAt(at.X, at.Y);
            DesktopUsage.Record(UsageBeacons.TrayOpen);
        }
        catch (Exception error)
        {
            DesktopLog.Error("Gates.Desktop.MainWindow", "The tray panel could not open", error);
            _trayPopupFailed = true;
            _fallbackMenu.Show(at);
        }
    }

    private void OpenSettings()
    {
        ShowDashboard();
        if (PlanLayer.Visibility == Visibility.Visible) ClosePlan();
        ResetSettingsTabs();
        SettingsLayer.Visibility = Visibility.Visible;
        SettingsTabLook.Focus();
    }

    private void CloseSettings()
    {
        SettingsLayer.Visibility = Visibility.Collapsed;
        EndSettingsSession();
    }

    private async void ShowBugReport(string surface)
    {
        try
        {
            var screenshot = await CaptureCurrentWindowScreenshotAsync();
            new BugReportWindow(this, _pipe, surface, screenshot, null).ShowDialog();
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, GatesCopy.CannotOpenFeedback, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenNotifyParent(NotifyParentFrom from, ForegroundApp? app, string? cluster)
    {
        if (NotifyNeedsAction(true) || _response is not { } response) return;
        CloseNotifyWindow();
        var notify = new NotifyParentWindow(_pipe, response, app, cluster, from) { Topmost = _overlay?.IsVisible == true };
        // Over the gate it is the gate's own window, or the gate puts itself back on top of it.
        if (_overlay is { IsVisible: true } gate) notify.Owner = gate;
        notify.Sent += (_, timeAsk) =>
        {
            _indicators.NotifySent(timeAsk);
            _overlay?.NotifySent(timeAsk);
        };
        notify.Closed += (_, _) =>
        {
            if (_notify == notify) _notify = null;
        };
        _notify = notify;
        notify.Show();
        notify.Activate();
    }

    // An open notice asks for action until its receipt shows; the receipt alone is passive.
    private bool NotifyNeedsAction(bool activate)
    {
        if (_notify is not { IsVisible: true } notify || notify.ReceiptPanel.Visibility == Visibility.Visible) return false;
        if (activate) notify.Activate();
        return true;
    }

    private void CloseNotifyWindow()
    {
        var notify = _notify;
        _notify = null;
        notify?.Close();
    }

    private async Task CheckChoreActionAsync(string choreId)
    {
        _checkingChore = true;
        ActionStatusText.Text = GatesCopy.SavingTask;
        try
        {
            var response = await _pipe.SendAsync(new { command = "checkChore", choreId });
            if (!response.Ok) throw new InvalidOperationException(response.Error ?? GatesCopy.ChoreOffline);
            ActionStatusText.Text = "";
            _reminderNotifications.SuppressChore(choreId);
        }
        finally
        {
            _checkingChore = false;
            _choresKey = null;
        }
        await RefreshAsync();
    }

    private async Task<Uri> CreateWebSignInUriAsync()
    {
        var response = await _pipe.SendAsync(new { command = "webSignIn" });
        if (!response.Ok || response.WebSignInUrl is null)
            throw new InvalidOperationException(response.Error ?? GatesCopy.CannotSignInChecklist);
        return new Uri(response.WebSignInUrl);
    }

    private async Task RefreshChecklistStatusAsync()
    {
        var response = await _pipe.SendAsync(new { command = "refresh" });
        if (!response.Ok) throw new InvalidOperationException(response.Error ?? GatesCopy.CannotRefreshRules);
    }

    private Task OpenBountiesAsync() => OpenChecklistAsync(null, WebNavigation.BountiesPage, GatesCopy.BountyBoard);

    private Task OpenBankAsync() => OpenChecklistAsync(null, WebNavigation.BankPage, GatesCopy.YourBank);

    // The kid's own site, signed in, in the default browser.
    private async Task OpenChildWebsiteAsync()
    {
        OnlineButton.IsEnabled = false;
        try
        {
            var signIn = await CreateWebSignInUriAsync();
            Process.Start(new ProcessStartInfo(signIn.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            ActionStatusText.Text = error.Message;
        }
        finally
        {
            OnlineButton.IsEnabled = true;
        }
    }

    private async Task TurnScreenTimeOnAsync()
    {
        var response = await _pipe.SendAsync(new { command = "screenTimeOn" });
        if (!response.Ok) throw new InvalidOperationException(response.Error ?? "PC control could not be turned on. Try again.");
        ActionStatusText.Text = GatesCopy.PcReceiptOn;
        await RefreshAsync();
    }

    // PC control off needs the parent password; it comes back on by itself.
    private async Task TurnScreenTimeOffAsync(Window owner)
    {
        if (AskPassword(owner) is not { } password) return;
        var response = await _pipe.SendAsync(new { command = "screenTimeOff", password });
        if (!response.Ok) throw new InvalidOperationException(response.Error ?? "PC control could not be turned off. Try again.");
        ActionStatusText.Text = GatesCopy.PcReceiptOff;
        await RefreshAsync();
    }

    // The lock screen's PC control: off over the gate, or back on.
    private Task SetTestingDisabledAsync(bool disabled) =>
        disabled ? TurnScreenTimeOffAsync(_overlay is { IsVisible: true } gate ? gate : this) : TurnScreenTimeOnAsync();

    private static string? AskPassword(Window owner)
    {
        var box = new PasswordBox { Margin = new Thickness(0, 12, 0, 14) };
        AutomationProperties.SetName(box, "Parent password");
        var turnOff = new Button { Content = GatesCopy.PcControl, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Left,
            Style = (Style)Application.Current.Resources["WinPrimaryButton"] };
        var dialog = new Window
        {
            Owner = owner, Topmost = owner.Topmost, Title = GatesCopy.PcControl, Width = 380,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children = { new TextBlock { Text = GatesCopy.PcControlHint + " " + GatesCopy.PcWarning, TextWrapping = TextWrapping.Wrap }, box, turnOff },
            },
        };
        turnOff.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) => box.Focus();
        return dialog.ShowDialog() == true ? box.Password : null;
    }

    private async Task RejectParentSignInAsync(string pairingId)
    {
        if (_stoppingParentSignIn) return;
        _stoppingParentSignIn = true;
        ParentSignInNotThemButton.IsEnabled = false;
        try
        {
            var response = await _pipe.SendAsync(new { command = "rejectParentSignIn", pairingId });
            if (!response.Ok) throw new InvalidOperationException(response.Error ?? "Time Gates could not stop that sign-in. Try again.");
            await RefreshAsync();
        }
        finally
        {
            _stoppingParentSignIn = false;
            ParentSignInNotThemButton.IsEnabled = true;
        }
    }

    private async Task SendUpdateAsync(string command)
    {
        var response = await _pipe.SendAsync(new { command });
        if (!response.Ok) throw new InvalidOperationException(response.Error ?? "The updater did not answer. Try again in a moment.");
        await RefreshAsync();
    }

    // A button's work, with its failure said in the action line.
    private async Task ReportAsync(Func<Task> work)
    {
        try { await work(); }
        catch (Exception error) when (SettingsLayer.IsVisible)
        {
            // The dashboard's status line is behind the open settings.
            System.Windows.MessageBox.Show(this, error.Message, GatesCopy.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception error) { ActionStatusText.Text = error.Message; }
    }

    // The page's chore card, with the actions its buttons post back.
    private object ThemedChoreCard(ChoreOccurrence chore, DashboardSnapshot snapshot, string? primary,
        HashSet<string> holding, string? when, bool allowReminderPlan = false, bool showCommitmentActions = true) => new
    {
        id = chore.Id,
        title = chore.Title,
        when,
        done = !chore.IsOutstanding,
        excused = false,
        primary = chore.Id == primary,
        holding = holding.Contains(chore.Id),
        photo = chore.NeedsPhoto && chore.IsOutstanding ? GatesCopy.NoCamera(snapshot.PhotoDeviceName) : null,
        actions = ThemedChoreActions(chore, allowReminderPlan ? snapshot : snapshot with { ReminderPlan = null },
            primary, holding.Contains(chore.Id), showCommitmentActions),
    };

    private static object ThemedExcusedChoreCard(ChoreOccurrence chore, DashboardSnapshot snapshot) => new
    {
        id = chore.Id,
        title = GatesCopy.ExcusedReceipt(chore.Title),
        when = snapshot.ExcuseRequestFor(chore)?.AnsweredAt is { } answered
            ? PolicyTime.Clock(answered, snapshot.Policy.TimeZoneIdentifier)
            : null,
        done = true,
        excused = true,
        primary = false,
        holding = false,
        photo = (string?)null,
        actions = Array.Empty<object>(),
    };

    private static Brush Paint(string key) => (Brush)Application.Current.Resources[key];

    private void AppearanceUpdated(object? sender, EventArgs e)
    {
        RenderAppearanceChoices();
        // Rows painted in code keep the old palette's brushes until they are drawn again.
        _layoutApplied = false;
        ApplyLayout();
        if (_response is { Snapshot: { } snapshot } response) _ = RenderThemedDashboardAsync(snapshot, response);
    }

    private void BuildThemeChoices()
    {
        AppearanceChoices.Children.Clear();
        foreach (var theme in ((App)Application.Current).Appearance.Themes)
        {
            var choice = new RadioButton { GroupName = "Appearance", Content = theme.Name, Tag = theme, Style = (Style)FindResource("PlanRow") };
            AutomationProperties.SetAutomationId(choice, "Appearance-" + theme.Id);
            choice.Checked += (_, _) =>
            {
                if (!_renderingAppearance) ((App)Application.Current).Appearance.Choose(theme.Id);
            };
            AppearanceChoices.Children.Add(choice);
        }
    }

    // A themed look needs the page's renderer: once it failed, only the plain look stays on offer.
    private void RenderAppearanceChoices()
    {
        var appearance = ((App)Application.Current).Appearance;
        _renderingAppearance = true;
        foreach (var choice in AppearanceChoices.Children.OfType<RadioButton>())
        {
            var theme = (AppTheme)choice.Tag;
            choice.IsChecked = theme.Id == appearance.Choice;
            choice.IsEnabled = !theme.Themed || !_themedDashboardFailed;
        }
        _renderingAppearance = false;
    }

    // One row per look; a pick is saved, used, and previewed for a few seconds.
    private void RenderBorderChoices()
    {
        _renderingBorderChoices = true;
        BorderChoices.Children.Clear();
        foreach (var look in BorderAppearance.Looks)
        {
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            if (BorderAppearance.Hex(look) is { } hex)
                label.Children.Add(new Border
                {
                    Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Margin = new Thickness(0, 0, 8, 0),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                    BorderBrush = Paint("Rule"), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
                });
            label.Children.Add(new TextBlock { Text = BorderAppearance.Label(look), VerticalAlignment = VerticalAlignment.Center });
            var choice = new RadioButton { GroupName = "Border", Content = label, Style = (Style)FindResource("PlanRow"),
                IsChecked = look == _borderAppearance.Look };
            AutomationProperties.SetName(choice, BorderAppearance.Label(look));
            choice.Checked += (_, _) =>
            {
                if (_renderingBorderChoices) return;
                _borderAppearance = _borderAppearance with { Look = look };
                SavePreference(() => BorderPreferences.Save(_borderAppearance));
                _indicators.SetAppearance(_borderAppearance);
                _indicators.Preview(_borderAppearance);
            };
            BorderChoices.Children.Add(choice);
        }
        _renderingBorderChoices = false;
    }

    private void RenderWarningAudio()
    {
        _renderingWarningAudio = true;
        WarningAudioChoices.Children.Clear();
        foreach (var mode in Enum.GetValues<WarningAudioMode>())
        {
            var label = mode switch
            {
                WarningAudioMode.None => "No sound",
                WarningAudioMode.Sound => "A sound",
                _ => "A sound, then a voice",
            };
            var choice = new RadioButton { GroupName = "WarningAudio", Content = label, Style = (Style)FindResource("PlanRow"),
                IsChecked = mode == _warningAudioSettings.Mode };
            choice.Checked += (_, _) =>
            {
                if (!_renderingWarningAudio) UseWarningAudio(_warningAudioSettings with { Mode = mode });
            };
            WarningAudioChoices.Children.Add(choice);
        }
        WarningSoundPicker.SelectedItem = _warningAudioSettings.Sound;
        WarningSoundPicker.IsEnabled = _warningAudioSettings.Mode != WarningAudioMode.None;
        _renderingWarningAudio = false;
    }

    private void UseWarningAudio(WarningAudioSettings settings)
    {
        _warningAudioSettings = settings;
        SavePreference(() => SoundPreferences.Save(settings));
        _indicators.ConfigureAudio(_warningAudio, settings);
        WarningAudioStatus.Text = "";
        WarningSoundPicker.IsEnabled = settings.Mode != WarningAudioMode.None;
        _warningAudio.Play(settings, "");
    }

    private void WarningSoundPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_renderingWarningAudio || WarningSoundPicker.SelectedItem is not WarningSystemSound sound) return;
        UseWarningAudio(_warningAudioSettings with { Sound = sound });
    }

    private void RenderPillPreference()
    {
        _updatingPillPreference = true;
        ShowPillBox.Content = GatesCopy.CountdownTitle;
        ShowPillBox.IsChecked = _pillPreferences.Enabled;
        _updatingPillPreference = false;
    }

    private void SetPillEnabled(bool enabled)
    {
        SavePreference(() => _pillPreferences.SetEnabled(enabled));
        _indicators.ApplyPillPreference();
        RenderPillPreference();
    }

    private void ShowPillBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!_updatingPillPreference) SetPillEnabled(ShowPillBox.IsChecked == true);
    }

    private void ShowTimerBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        _timerHidden = ShowTimerBox.IsChecked != true;
        SavePreference(() => TimerPreferences.Save(_timerHidden));
        _indicators.SetTimerHidden(_timerHidden);
    }

    // Safe rendering off tries the overlay again, for as long as the settings stay open.
    private void CompositionBorderBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        _compositionBorderEnabled = CompositionBorderBox.IsChecked != true;
        SavePreference(() => CompositionPreferences.Save(_compositionBorderEnabled));
        _compositionTest?.Cancel();
        _indicators.SetCompositionEnabled(_compositionBorderEnabled);
        CompositionBorderStatus.Text = "";
        if (!_compositionBorderEnabled || !_indicators.PreviewComposition()) return;
        _compositionTest = new CancellationTokenSource();
        _compositionTest.Token.Register(() => _indicators.SetCompositionEnabled(_compositionBorderEnabled));
    }

    private static void SavePreference(Action save)
    {
        try { save(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DesktopLog.Warning("Gates.Desktop.MainWindow", "A setting could not be saved", error);
        }
    }

    // PC control, and whether a UI test drives this PC.
    private void RenderPcControl()
    {
        var app = (App)Application.Current;
        TestingHeading.Text = app.Testing.IsRunning || app.RelayTesting.IsRunning
            ? GatesCopy.DeveloperTesting
            : GatesCopy.TestingHeading;
    }

    // A relay command not run yet runs beside the refresh (a capture may take seconds), and its
    // result, or why it was refused, goes back to the service.
    private void RunRelayCommand(RelayCommand? command)
    {
        if (command is null || command.Sequence == _relaySequence) return;
        _relaySequence = command.Sequence;
        var relay = ((App)Application.Current).RelayTesting;
        _ = Task.Run(async () =>
        {
            object outcome;
            try
            {
                outcome = new { command = "relayResult", sequence = command.Sequence, result = await relay.ExecuteAsync(command, CancellationToken.None) };
            }
            catch (Exception error)
            {
                outcome = new { command = "relayResult", sequence = command.Sequence, error = error.Message };
            }
            try { await _pipe.SendAsync(outcome); }
            catch (Exception error) { DesktopLog.Warning("Gates.Desktop.MainWindow", "A relay result could not reach the service", error); }
        });
    }

    private void Feedback_Click(object sender, RoutedEventArgs e) => ShowBugReport("dashboard");

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    private void SettingsClose_Click(object sender, RoutedEventArgs e) => CloseSettings();

    private void ShowLog_Click(object sender, RoutedEventArgs e) => new LogWindow(this, _pipe).ShowDialog();

    private async void StartPairing_Click(object sender, RoutedEventArgs e)
    {
        StartPairingButton.IsEnabled = false;
        try
        {
            var response = await _pipe.SendAsync(new { command = "startPairing" });
            if (!response.Ok) throw new InvalidOperationException(response.Error ?? "Pairing could not start. Try again.");
            await RefreshAsync();
        }
        catch (Exception error)
        {
            PairingStatusText.Text = error.Message;
            _pairingErrorUntil = DateTimeOffset.UtcNow.AddSeconds(30);
        }
        finally
        {
            StartPairingButton.IsEnabled = true;
        }
    }

    private void PairingLink_Click(object sender, RoutedEventArgs e)
    {
        if (_pairingLink is { } link) Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
    }

    // The code a parent got from the website pairs this PC without the phrase.
    private async void UseWebsiteCode_Click(object sender, RoutedEventArgs e)
    {
        if (WebsiteCodeBox.Visibility != Visibility.Visible)
        {
            WebsiteCodeBox.Visibility = Visibility.Visible;
            WebsiteCodeBox.Focus();
            return;
        }
        var code = WebsiteCodeBox.Text.Trim();
        if (_usingWebsiteCode || code.Length == 0) return;
        _usingWebsiteCode = true;
        UseWebsiteCodeButton.IsEnabled = false;
        WebsiteCodePrompt.Text = GatesCopy.WebsiteCodePrompt;
        try
        {
            var response = await _pipe.SendAsync(new { command = "websiteCode", code });
            if (!response.Ok)
            {
                WebsiteCodePrompt.Text = response.Error ?? GatesCopy.WebsiteCodeRefused;
                return;
            }
            WebsiteCodeBox.Clear();
            await RefreshAsync();
        }
        catch (Exception error)
        {
            WebsiteCodePrompt.Text = error.Message;
        }
        finally
        {
            _usingWebsiteCode = false;
            UseWebsiteCodeButton.IsEnabled = true;
        }
    }

    private void PairingFeedback_Click(object sender, RoutedEventArgs e) => ShowBugReport("pairing");

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        var (_, _, install) = GatesCopy.UpdateRow(_response?.Update, _response?.UpdateCheck, DateTimeOffset.UtcNow);
        CheckUpdatesLink.IsEnabled = false;
        if (!install) CheckUpdatesLink.Content = GatesCopy.CheckingForUpdates;
        await ReportAsync(() => SendUpdateAsync(install ? "installUpdate" : "checkForUpdates"));
        if (_response is { } latest) RenderUpdate(latest.Update, DateTimeOffset.UtcNow);
    }

    // No guide ships with the app: it opens the family website, where the guide lives.
    private async void Guide_Click(object sender, RoutedEventArgs e)
    {
        GuideLink.IsEnabled = false;
        await ReportAsync(async () => Process.Start(new ProcessStartInfo((await CreateWebSignInUriAsync()).AbsoluteUri) { UseShellExecute = true }));
        GuideLink.IsEnabled = true;
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        InstallUpdateButton.IsEnabled = false;
        try { await SendUpdateAsync("installUpdate"); }
        catch (Exception error)
        {
            UpdateText.Text = error.Message;
            _updateErrorUntil = DateTimeOffset.UtcNow.AddSeconds(30);
        }
        finally { InstallUpdateButton.IsEnabled = true; }
    }

    private async void NeededUpdate_Click(object sender, RoutedEventArgs e)
    {
        NeededUpdateButton.IsEnabled = false;
        try { await SendUpdateAsync("installUpdate"); }
        catch (Exception error)
        {
            NeededUpdaterText.Text = error.Message;
            _neededErrorUntil = DateTimeOffset.UtcNow.AddSeconds(30);
        }
        finally { NeededUpdateButton.IsEnabled = true; }
    }

    private async void Testing_Click(object sender, RoutedEventArgs e)
    {
        TestingButton.IsEnabled = false;
        await ReportAsync(() => _protectionMode == ProtectionMode.TestingDisabled
            ? TurnScreenTimeOnAsync()
            : TurnScreenTimeOffAsync(this));
        TestingButton.IsEnabled = true;
    }

    private void Restart_Click(object sender, RoutedEventArgs e) => QuitTempo();

    private async void TurnOn_Click(object sender, RoutedEventArgs e) => await ReportAsync(TurnScreenTimeOnAsync);

    private async void Checklist_Click(object sender, RoutedEventArgs e) => await OpenChecklistAsync();

    private async void Bounties_Click(object sender, RoutedEventArgs e) => await OpenBountiesAsync();

    private async void Bank_Click(object sender, RoutedEventArgs e) => await OpenBankAsync();

    private async void Shopping_Click(object sender, RoutedEventArgs e) =>
        await OpenChecklistAsync(null, WebNavigation.ShoppingPage, GatesCopy.Shopping);

    private async void Online_Click(object sender, RoutedEventArgs e) => await OpenChildWebsiteAsync();

    private async void LaterMore_Click(object sender, RoutedEventArgs e) => await OpenChecklistAsync();

    private async void ParentSignInNotThem_Click(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).Tag is string pairingId) await ReportAsync(() => RejectParentSignInAsync(pairingId));
    }
}
