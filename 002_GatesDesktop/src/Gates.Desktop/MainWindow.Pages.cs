/*
 * Runs the main window's page switching, settings dialog tabs, screen-time card and "seeing" list,
 * and clears embedded browser profiles after an account is removed. Navigation buttons carry a
 * string Tag. A click either returns to the dashboard or opens a web route in a ChecklistView
 * hosted in EmbeddedPageHost. That view's PageChanged event then sets the panel title and the
 * highlighted button. Settings tabs share _settingsTab and _settingsOwnPc, which ShowSettingsTab
 * reads on every call. Settings columns restack from SizeChanged whenever the dialog's width
 * crosses StackBelow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Gates.Core;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;

namespace Gates.Desktop;

public partial class MainWindow : Window
{
    private ChecklistView? _embeddedPage;
    /// <summary>
    /// Dialog width, in device-independent units, below which each settings pair stacks vertically
    /// instead of sitting in two columns.
    /// </summary>
    private const double StackBelow = 760;
    /// <summary>
    /// Once set by HideKidOnlySettings, keeps TestingArea hidden on every later tab switch.
    /// </summary>
    private bool _settingsOwnPc;
    private SettingsTab _settingsTab;
    /// <summary>
    /// Last layout applied by StackSettingsColumns, so the grid is only rearranged when the width
    /// crosses the threshold.
    /// </summary>
    private bool _settingsStacked;
    /// <summary>
    /// Once true, RenderSeeingRows shows every row instead of the first three.
    /// </summary>
    private bool _seeingUnfolded;
    /// <summary>
    /// Kept with _seeingResponse so the "more" link can re-render without fresh data.
    /// </summary>
    private DashboardSnapshot? _seeingSnapshot;
    private LocalResponse? _seeingResponse;
    internal const double LockedWidth = 900;
    internal const double LockedHeight = 600;
    private bool _renderingAppearance;
    private bool _themedDashboardFailed;
    private bool _appearanceSeedFailed;
    private string? _vocabularyTagAsked;
    private readonly IndicatorController _indicators;
    private bool _updatingPillPreference;
    private readonly WinForms.NotifyIcon _tray;
    private readonly ReminderNotificationController _reminderNotifications;
    private readonly BountyNotificationController _bountyNotifications;
    private readonly BountyNotificationController _sentTaskNotifications;
    private string? _sentTaskBalloon;
    private bool _addingTask;
    private readonly WinForms.ContextMenuStrip _fallbackMenu;
    private bool _trayPopupFailed;
    private OverlayWindow? _overlay;
    private TrayMenuWindow? _trayMenu;
    private string? _renderedPairingId;
    private bool _updating;
    private string? _choresKey;
    private bool _checkingChore;
    private bool _serviceUnavailable;
    private bool _pairingStarted;
    private bool _usingWebsiteCode;
    private (string PairingId, DateTimeOffset FirstSeen)? _parentSignInSeen;
    private bool _stoppingParentSignIn;
    private Uri? _pairingLink;
    private string? _armedUpdateBuild;
    private string? _notifiedUpdateBuild;
    private bool _restartWatcherUnavailable;
    private bool _quitting;
    private bool _readyAnnounced;
    private long? _relaySequence;
    private StatusBand _band;
    private DashboardSnapshot? _renderedSnapshot;
    private bool _narrow;
    private bool _layoutApplied;
    private string? _pagesKey;
    private ForegroundApp _lastForeground;
    private NotifyParentWindow? _notify;
    private int _foregroundRevision;
    private string? _heldCluster;
    private int _heldProcessId;
    private ForegroundApp _heldApp;
    private LocalResponse? _response;
    private ChorePhotoView _chorePhoto;
    private BitmapImage? _chorePhotoImage;
    private string? _unreadableChorePhotoId;
    private bool _renderingBorderChoices;
    private bool _timerHidden;
    private bool _renderingWarningAudio;
    private bool _compositionBorderEnabled;
    private CancellationTokenSource? _compositionTest;
    private bool? _ownMode;
    private OwnPlanController _own;
    private WinForms.ContextMenuStrip? _ownMenu;
    private bool _firstRunBuilt;
    private ChoreOccurrence _planChore;
    private int? _planChoice;
    private bool _savingPlan;

    /// <summary>
    /// Handles each of two profile folders separately: the WebView2 root and its Dashboard
    /// subfolder under LocalApplicationData. For each one it creates an environment on that folder,
    /// hosts a hidden controller on this window's handle and clears the profile's browsing data. An
    /// exception is logged per folder, so a failure on the first still lets the second be cleared.
    /// </summary>
    private async Task ClearAccountBrowserDataAsync()
    {
        var profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TimeG", "WebView2");
        foreach (var directory in new[] { profileRoot, Path.Combine(profileRoot, "Dashboard") })
        {
            // WebView2 creates a missing user data folder, so skipping absent ones avoids making
            // an empty profile only to clear it.
            if (!Directory.Exists(directory)) continue;
            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(null, directory);
                var controller = await environment.CreateCoreWebView2ControllerAsync(new WindowInteropHelper(this).Handle);
                try
                {
                    // The controller exists only to reach its Profile; it is closed in the finally
                    // block whether or not clearing succeeds.
                    controller.IsVisible = false; // open no visible web surface
                    await controller.CoreWebView2.Profile.ClearBrowsingDataAsync();
                }
                finally { controller.Close(); }
            }
            catch (Exception ex)
            {
                // Account deletion remains authoritative if a local cache cannot be cleared.
                DesktopLog.Error("Gates.Desktop.MainWindow", "The removed account's embedded browser data could not be cleared", ex);
            }
        }
    }

    /// <summary>
    /// The clicked button's Tag selects the page, and any tag not listed below does nothing.
    /// "today" is the only tag that tears down the embedded page and refreshes the dashboard
    /// instead of opening a web route.
    /// </summary>
    private async void PageNavigation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string page }) return;
        if (page == "today")
        {
            CloseEmbeddedPage();
            await RefreshAsync();
            return;
        }
        switch (page)
        {
            case "chores": await OpenChecklistAsync(); break;
            case "bounties": await OpenBountiesAsync(); break;
            case "bank": await OpenBankAsync(); break;
            // Schedule and Calendar reuse the checklist opener, passing the web route and the
            // panel title explicitly.
            case "plan": await OpenChecklistAsync(null, WebNavigation.PlanPage, "Schedule"); break;
            case "events-calendar": await OpenChecklistAsync(null, WebNavigation.CalendarPage, "Calendar"); break;
        }
    }

    /// <summary>
    /// Events from a page other than the current one are ignored, such as a page already replaced
    /// or closed. Example: "/console/bank/42" splits into ["console","bank","42"], sets the title
    /// to "Bank" and selects the button tagged "bank". Paths outside /console, or with an unlisted
    /// second segment, leave both title and selection unchanged.
    /// </summary>
    private void EmbeddedPageChanged(object? sender, Uri destination)
    {
        if (sender != _embeddedPage) return;
        var segments = destination.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2 || segments[0] != "console") return;
        var title = segments[1] switch
        {
            "chores" => "Tasks",
            "bounties" => "Bounties",
            "bank" => "Bank",
            "plan" => "Schedule",
            "events-calendar" => "Calendar",
            "shopping" => GatesCopy.Shopping,
            "notifications" => "Notifications",
            "screen-time" => GatesCopy.ScreenTimeTitle,
            _ => null,
        };
        if (title == null) return;
        EmbeddedPageTitle.Text = title;
        // If no button's Tag equals the segment, every button is drawn unselected.
        SelectNavigation(segments[1]);
    }

    private void SelectNavigation(string page)
    {
        foreach (var button in new[]
        { HomeNavigation, TasksNavigation, BountiesNavigation, PlanNavigation, BankNavigation, CalendarNavigation })
        {
            // Equals(object, object) tolerates a button with no Tag.
            var selected = Equals(button.Tag, page);
            button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            // A resource reference, not a fixed brush, so the background follows later theme
            // changes.
            button.SetResourceReference(BackgroundProperty, selected ? "TealSoft" : "Soft");
        }
    }

    /// <summary>
    /// Safe to call with nothing open: the panel is still collapsed, both dashboards are re-enabled
    /// and "today" is selected. The field is cleared and the handler unhooked before Dispose, so a
    /// disposing page cannot raise PageChanged into this window.
    /// </summary>
    private void CloseEmbeddedPage()
    {
        if (_embeddedPage is { } page)
        {
            _embeddedPage = null;
            page.PageChanged -= EmbeddedPageChanged;
            page.Dispose();
            EmbeddedPageHost.Content = null;
        }
        EmbeddedPagePanel.Visibility = Visibility.Collapsed;
        Dashboard.IsEnabled = true;
        ThemedDashboard.IsEnabled = true;
        SelectNavigation("today");
    }

    private void EmbeddedFeedback_Click(object sender, RoutedEventArgs e) => ShowBugReport("checklist");

    private void RenderScreenTime(DashboardSnapshot snapshot, LocalResponse response)
    {
        ScreenTimeHeading.Text = GatesCopy.ScreenTimeToday;
        // Keeps the first child and drops the rest, so repeated renders do not stack duplicate
        // lines; the panel must already hold at least one child.
        ScreenTimeLine.Children.RemoveRange(1, ScreenTimeLine.Children.Count - 1);
        foreach (var (label, detail) in ScreenTimeCard.Lines(snapshot.Apps, response.ScreenTime, snapshot.DateKey))
        {
            var text = new TextBlock { FontSize = 14, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Inlines.Add(label + " ");
            text.Inlines.Add(new Run(detail) { FontWeight = FontWeights.SemiBold });
            ScreenTimeLine.Children.Add(text);
        }
    }

    /// <summary>
    /// Builds one anonymous card with the same lines joined on one row. For example, lines
    /// ("Video", "1h") and ("Games", "20m") become "Video 1h · Games 20m".
    /// </summary>
    private static object[] ThemedScreenTimeCards(DashboardSnapshot snapshot, LocalResponse response) =>
        [new
        {
            Title = GatesCopy.ScreenTimeToday,
            Detail = string.Join(" · ", ScreenTimeCard.Lines(snapshot.Apps, response.ScreenTime, snapshot.DateKey)
                .Select(line => line.Item1 + " " + line.Item2)),
            Action = "open-screen-time",
        }];

    private async void ScreenTime_Click(object sender, RoutedEventArgs e) => await OpenScreenTimeAsync();
    private Task OpenScreenTimeAsync() => OpenChecklistAsync(
        null, WebNavigation.ScreenTimePage, GatesCopy.ScreenTimeTitle);

    private void InitializeSettingsTabs()
    {
        SettingsTabLook.Content = GatesCopy.SettingsTabLook;
        SettingsTabSound.Content = GatesCopy.SettingsTabSound;
        SettingsTabTroubleshooting.Content = GatesCopy.SettingsTabTroubleshooting;
        OverlayProblemsHeading.Text = GatesCopy.OverlayProblems;
        SafeRenderingLink.Content = GatesCopy.OverlayProblemsLink;
        // Restacking is re-evaluated on every resize, but StackSettingsColumns does nothing unless
        // the threshold is crossed.
        SettingsDialog.SizeChanged += (_, _) => StackSettingsColumns();
    }

    private void SafeRenderingLink_Click(object sender, RoutedEventArgs e)
    {
        SettingsTabTroubleshooting.IsChecked = true;
        SettingsTabTroubleshooting.Focus();
    }

    private void SettingsTab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while XAML is still loading, before the named pages are assigned; this
        // returns until the window is loaded or the pages exist.
        if (!IsLoaded && SettingsLookPage is null) return;
        ShowSettingsTab(sender == SettingsTabSound ? SettingsTab.Sound
            : sender == SettingsTabTroubleshooting ? SettingsTab.Troubleshooting
            : SettingsTab.Look);
    }

    private void ShowSettingsTab(SettingsTab tab)
    {
        _settingsTab = tab;
        SettingsLookPage.Visibility = tab == SettingsTab.Look ? Visibility.Visible : Visibility.Collapsed;
        SettingsSoundPage.Visibility = tab == SettingsTab.Sound ? Visibility.Visible : Visibility.Collapsed;
        SettingsTroublePage.Visibility = tab == SettingsTab.Troubleshooting ? Visibility.Visible : Visibility.Collapsed;
        // The testing area appears only on the Troubleshooting tab and never after
        // HideKidOnlySettings has run.
        TestingArea.Visibility = tab == SettingsTab.Troubleshooting && !_settingsOwnPc ? Visibility.Visible : Visibility.Collapsed;
        SettingsScroll.ScrollToTop();
    }

    private bool TryCycleSettingsTab(bool backwards)
    {
        if (SettingsLayer.Visibility != Visibility.Visible) return false;
        // Steps through three tabs by enum value: adding 2 modulo 3 moves back one. For example,
        // from value 0 backwards gives 2 and forwards gives 1. This relies on the SettingsTab
        // values being 0 to 2.
        var next = (SettingsTab)(((int)_settingsTab + (backwards ? 2 : 1)) % 3);
        var button = next switch
        {
            SettingsTab.Troubleshooting => SettingsTabTroubleshooting,
            SettingsTab.Sound => SettingsTabSound,
            _ => SettingsTabLook,
        };
        // Checking the button raises SettingsTab_Checked, which updates _settingsTab and the
        // visible page.
        button.IsChecked = true;
        button.Focus();
        return true;
    }

    private void ResetSettingsTabs()
    {
        // If Look is already checked, Checked is not raised again, so ShowSettingsTab is also
        // called directly below.
        SettingsTabLook.IsChecked = true;
        ShowSettingsTab(SettingsTab.Look);
    }

    /// <summary>
    /// One-way: nothing here sets _settingsOwnPc back to false. The final ShowSettingsTab call
    /// hides TestingArea immediately on the current tab.
    /// </summary>
    private void HideKidOnlySettings()
    {
        _settingsOwnPc = true;
        BorderSettings.Visibility = Visibility.Collapsed;
        DesktopSettings.Visibility = Visibility.Collapsed;
        OverlayProblems.Visibility = Visibility.Collapsed;
        SafeRenderingLink.Visibility = Visibility.Collapsed;
        ShowTimerBox.Visibility = Visibility.Collapsed;
        SeeingPanel.Visibility = Visibility.Collapsed;
        SeeingScroll.Visibility = Visibility.Collapsed;
        AppList.Visibility = Visibility.Collapsed;
        ShowSettingsTab(_settingsTab);
    }

    private void StackSettingsColumns()
    {
        // A width of 0 (before first layout) counts as not stacked. For example, 700 stacks while
        // 760 stays side by side.
        var stacked = SettingsDialog.ActualWidth > 0 && SettingsDialog.ActualWidth < StackBelow;
        if (stacked == _settingsStacked) return;
        _settingsStacked = stacked;
        foreach (var (first, second, gutter) in new (FrameworkElement, FrameworkElement, ColumnDefinition)[]
        {
            (AppearanceSettings, BorderSettings, LookGutter),
            (WarningAudioPanel, DesktopSettings, SoundGutter),
            (SeeingSettings, OverlayProblems, TroubleGutter),
        })
        {
            // When stacked, the gutter collapses, the first element spans all three columns and
            // the second moves to row 1 with an 18-unit top gap. Otherwise the second sits in
            // column 2 of row 0, beyond a 28-unit gutter.
            gutter.Width = new GridLength(stacked ? 0 : 28);
            Grid.SetColumn(first, 0);
            Grid.SetColumnSpan(first, stacked ? 3 : 1);
            Grid.SetRow(second, stacked ? 1 : 0);
            Grid.SetColumn(second, stacked ? 0 : 2);
            Grid.SetColumnSpan(second, stacked ? 3 : 1);
            second.Margin = stacked ? new Thickness(0, 18, 0, 0) : new Thickness(0);
        }
    }

    /// <summary>
    /// While folded, at most three rows are shown and a "more" link carries the hidden count. For
    /// example, five rows show three plus SeeingMore(2); with three or fewer rows no link is added.
    /// </summary>
    private void RenderSeeingRows(IReadOnlyList<(string, string)> rows)
    {
        AppList.Children.Clear();
        var shown = _seeingUnfolded ? rows.Count : Math.Min(3, rows.Count);
        for (var i = 0; i < shown; i++)
            AppList.Children.Add(SeeingRow(rows[i].Item1, rows[i].Item2));
        if (rows.Count <= shown) return;
        var more = new Button
        {
            Content = GatesCopy.SeeingMore(rows.Count - shown),
            Style = (Style)FindResource("LinkButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 0),
        };
        AutomationProperties.SetAutomationId(more, "SeeingMoreLink");
        // The unfolded flag persists. If either cached value is missing, the list stays as it is
        // until the next RenderSeeing call.
        more.Click += (_, _) =>
        {
            _seeingUnfolded = true;
            if (_seeingSnapshot is { } snapshot && _seeingResponse is { } response) RenderSeeing(snapshot, response);
        };
        AppList.Children.Add(more);
    }
}
