/*
 * Runs the main window's checklist and dashboard actions: it screenshots whatever is showing,
 * checks off chores, opens the embedded checklist page, and routes requests raised by the themed
 * dashboard. Dashboard requests are first filtered against the latest response and snapshot, then
 * sent by action name to the matching opener or save routine. Opening the checklist closes any
 * embedded page and disables both dashboards. The _embeddedPage field acts as the current-page
 * token, so late async results for a page that was closed or replaced are dropped.
 */
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Gates.Core;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;

namespace Gates.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks a capture path in order. An open embedded page captures itself. Otherwise, when the
    /// themed dashboard's browser is ready and visible, its browser control is passed to the async
    /// capture. Failing both, the window is captured synchronously.
    /// </summary>
    private async Task<byte[]> CaptureCurrentWindowScreenshotAsync()
    {
        if (_embeddedPage is not null)
            return await _embeddedPage.CaptureScreenshotAsync(this);
        if (ThemedDashboard.BrowserReady && ThemedDashboard.Visibility == Visibility.Visible)
            return await WindowScreenshot.CaptureAsync(this, [ThemedDashboard.BrowserControl]);
        return WindowScreenshot.Capture(this);
    }

    private async Task CheckThemedChoreAsync(string choreId)
    {
        // The chore is looked up in _renderedSnapshot rather than in _response.
        var chore = _renderedSnapshot?.Chores.FirstOrDefault(item => item.Id == choreId);
        // Unknown ids, chores that are no longer outstanding, and chores that need a photo are
        // ignored, so a themed click only completes chores that need no photo.
        if (chore is null || !chore.IsOutstanding || chore.NeedsPhoto)
            return;
        await CheckChoreActionAsync(choreId);
    }

    private async Task OpenChecklistAsync(string? choreId = null, Uri? page = null, string? title = null)
    {
        ShowDashboard();
        CloseEmbeddedPage();
        // Close a passive notice before the page takes the foreground; a notice the person is acting on stays.
        if (!NotifyNeedsAction(false)) CloseNotifyWindow();
        DesktopUsage.Record("pc.checklist.open");
        // _response is read once, so every freshness argument comes from the same response even if
        // the field changes during the call.
        var response = _response;
        var view = new ChecklistView
        {
            ChoreId = choreId,
            Page = page,
            Freshness = response is null
                ? null
                : GatesCopy.StatusLine(
                    response.LastSyncedAt,
                    DateTimeOffset.UtcNow,
                    response.ProtectionMode,
                    response.Snapshot?.Policy.DontBlock ?? false,
                    response.FailedOpenReason,
                    response.PasswordOff,
                    response.Snapshot?.Policy.TimeZoneIdentifier),
        };
        // The view is registered as the current page before any await; the checks after each await
        // compare against it.
        _embeddedPage = view;
        Dashboard.IsEnabled = false;
        ThemedDashboard.IsEnabled = false;
        view.Prepare(CreateWebSignInUriAsync, RefreshChecklistStatusAsync);
        view.PageChanged += EmbeddedPageChanged;
        view.ReminderPlanRequested += (_, _) =>
        {
            // The plan opens only once the rendered snapshot holds a reminder plan; otherwise the
            // error appears inside the checklist page.
            if (_renderedSnapshot?.ReminderPlan is null)
            {
                view.ShowError("Time Gates hasn't loaded your reminders yet. Try again in a moment.");
                return;
            }
            OpenPlan(null);
        };
        EmbeddedPageHost.Content = view;
        EmbeddedPageTitle.Text = title ?? "Tasks";
        EmbeddedPagePanel.Visibility = Visibility.Visible;
        // The navigation key is the last segment of the page path, so a path ending in /bank
        // selects "bank". With no page the key is "chores".
        SelectNavigation(page?.AbsolutePath.Split('/').Last() ?? "chores");

        try
        {
            var signIn = await CreateWebSignInUriAsync();
            // Creating the sign-in link is async; if another page replaced or closed this one
            // meanwhile, the stale view is not opened.
            if (_embeddedPage != view)
                return;
            await view.OpenAsync(signIn, CreateWebSignInUriAsync, RefreshChecklistStatusAsync);
            // Focus is only moved into the page while this window is the active one.
            if (_embeddedPage == view && IsActive)
                view.FocusPage();
        }
        catch (Exception ex)
        {
            // Errors are shown only if this view is still current, so a newer page never receives
            // an older page's failure.
            if (_embeddedPage == view)
                view.ShowError("This page could not open. " + ex.Message);
        }
    }

    /// <summary>
    /// Requests are ignored unless the window is paired, not awaiting an update and not in own
    /// mode, and the themed dashboard is visible with the settings and plan layers hidden. Because
    /// this is async void, the catch below keeps exceptions from escaping.
    /// </summary>
    private async void HandleThemedDashboardAction(ThemedDashboardAction request)
    {
        var response = _response;
        if (response is null || !response.Paired || response.NeedsUpdate || response.OwnMode)
            return;
        var snapshot = response.Snapshot;
        if (snapshot is null
            || ThemedDashboard.Visibility != Visibility.Visible
            || SettingsLayer.Visibility == Visibility.Visible
            || PlanLayer.Visibility == Visibility.Visible)
            return;

        try
        {
            // Action names not listed fall through with no effect.
            switch (request.Action)
            {
                case "check-chore":
                    if (request.Id is { } checkId)
                        await CheckThemedChoreAsync(checkId);
                    break;
                case "open-example":
                    var example = FindThemedChore(snapshot, request.Id);
                    if (example is not null && example.HasExamplePhoto)
                        await OpenChecklistAsync(example.Id, null, null);
                    break;
                case "open-say-when":
                    var sayWhen = FindThemedChore(snapshot, request.Id);
                    if (sayWhen is not null && sayWhen.IsOutstanding)
                        await OpenChorePageAsync(sayWhen, WebNavigation.SayWhenPage);
                    break;
                case "open-excuse":
                    var excuse = FindThemedChore(snapshot, request.Id);
                    if (excuse is not null && excuse.IsOutstanding)
                        await OpenChorePageAsync(excuse, WebNavigation.ExcusePage);
                    break;
                case "open-plan":
                    // With no id the general plan opens; with an id, it opens only for an
                    // outstanding chore.
                    if (request.Id is null)
                    {
                        OpenPlan(null);
                        break;
                    }
                    var planned = FindThemedChore(snapshot, request.Id);
                    if (planned is not null && planned.IsOutstanding)
                        OpenPlan(planned);
                    break;
                case "save-reminder-plan":
                    // Skipped while a save is in progress, or when the id is not an integer listed
                    // in ReminderPlan.Starts. For example, "abc" fails the parse and the request
                    // does nothing.
                    if (_savingPlan || !int.TryParse(request.Id, out var start) || !ReminderPlan.Starts.Contains(start))
                        break;
                    var plan = snapshot.ReminderPlan;
                    if (plan is null)
                        break;
                    // The chosen start is stored before saving. If the save reports failure, the
                    // dashboard is re-rendered from the snapshot taken when the request arrived.
                    _firstRunStart = start;
                    if (!await SavePlanAsync(plan.WithUsual(start), PlanFirstRunNote))
                        await RenderThemedDashboardAsync(snapshot, _response);
                    break;
                case "open-checklist":
                    await OpenChecklistAsync(null, null, null);
                    break;
                case "open-bounties":
                    await OpenBountiesAsync();
                    break;
                case "open-bank":
                    await OpenBankAsync();
                    break;
                case "open-screen-time":
                    await OpenScreenTimeAsync();
                    break;
                case "open-online":
                    // This mirrors the Online button, so the website opens from the dashboard only
                    // when the button itself is enabled.
                    if (OnlineButton.IsEnabled)
                        await OpenChildWebsiteAsync();
                    break;
                case "open-settings":
                    OpenSettings();
                    break;
                case "send-feedback":
                    ShowBugReport("dashboard");
                    break;
                case "restart":
                    QuitTempo();
                    break;
                case "turn-on":
                    await TurnScreenTimeOnAsync();
                    break;
                case "reject-parent-sign-in":
                    if (request.Id is { } signInId)
                        await RejectParentSignInAsync(signInId);
                    break;
            }
        }
        catch (Exception ex)
        {
            ActionStatusText.Text = ex.Message;
            // Re-renders from whatever _response holds now, which may differ from the snapshot
            // read at the start, and only when it has a snapshot.
            if (_response is { Snapshot: { } current } latest)
                await RenderThemedDashboardAsync(current, latest);
        }
    }

    private enum SettingsTab
    {
        Look,
        Sound,
        Troubleshooting,
    }
}
