/*
 * Drives the reminder-plan editors, the page-link rows, the "seeing" activity list, the
 * wide/narrow layout switch, the received chore photo and the own-task actions, sending each
 * change to the local service through `_pipe`. The reminder plan can be edited in two places: a
 * first-run card inside the dashboard, and a dialog layer for either the usual start or one
 * chore's own start. They share `_planChore`, `_planChoice` and `_savingPlan`. `OpenPlan` must set
 * the first two before `RenderPlanPreview` reads them, and `ClosePlan` clears `_planChore` so
 * later renders stop updating the dialog. `_pagesKey` and `_choresKey` are render caches, and they
 * are set to null wherever a change must force a fresh render.
 */
using Gates.Core;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;

namespace Gates.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the first-run card only when `ReminderPlan.AsksHere` allows it and the layout is wide.
    /// Shows the footer link only when a plan exists and the card is hidden, so the two never
    /// appear together.
    /// </summary>
    private void RenderPlan(DashboardSnapshot snapshot)
    {
        var asksHere = ReminderPlan.AsksHere(snapshot) && !_narrow;
        PlanFirstRunCard.Visibility = asksHere ? Visibility.Visible : Visibility.Collapsed;
        PlanFooterLink.Visibility = snapshot.ReminderPlan is not null && !asksHere
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The radio buttons are built once per window, guarded by `_firstRunBuilt`. Later
        // snapshots therefore keep the user's pending pick instead of rebuilding and resetting the
        // group.
        if (asksHere && !_firstRunBuilt)
        {
            PlanFirstRunChoices.Children.Clear();
            foreach (var start in ReminderPlan.Starts)
            {
                var choice = new RadioButton
                {
                    GroupName = "PlanFirstRun",
                    Content = GatesCopy.Plan.Choice(start),
                    Style = (Style)FindResource("PlanChoice"),
                    IsChecked = start == _firstRunStart,
                };
                choice.SetValue(AutomationProperties.AutomationIdProperty, $"PlanFirstRun{start}");
                // The handler reads `_renderedSnapshot` when the click happens, not the snapshot
                // captured during the build. This keeps the sentence in step with the latest data.
                choice.Checked += (_, _) =>
                {
                    _firstRunStart = start;
                    if (_renderedSnapshot is { } shown)
                    {
                        PlanFirstRunSentence.Text = GatesCopy.Plan.Sentence(shown, _firstRunStart);
                    }
                };
                PlanFirstRunChoices.Children.Add(choice);
            }

            _firstRunBuilt = true;
        }

        if (asksHere)
        {
            PlanFirstRunSentence.Text = GatesCopy.Plan.Sentence(snapshot, _firstRunStart);
        }
        // Re-applied on every render because a render can happen while a save is still running.
        // Without it, a refresh could re-enable the button mid-save.
        PlanFirstRunSave.IsEnabled = !_savingPlan;

        // While the dialog is open for one chore, new snapshots update its times too. A null
        // `_planChoice` means "follow the usual start", which falls back to `ReminderPlan.Default`
        // when the snapshot has no plan.
        if (_planChore is { } chore && PlanLayer.Visibility == Visibility.Visible)
        {
            PlanTodayTimes.Text = GatesCopy.Plan.TodayTimes(
                chore,
                _planChoice ?? (snapshot.ReminderPlan ?? ReminderPlan.Default).StartMinutes,
                snapshot.Policy);
        }
    }

    /// <summary>
    /// Saves only the usual start picked on the card, reusing the plan's existing chore overrides.
    /// Nothing happens when the rendered snapshot has no plan. Errors are written to
    /// `PlanFirstRunNote`, not to the dialog.
    /// </summary>
    private async void PlanFirstRunSave_Click(object sender, RoutedEventArgs e)
    {
        if (_renderedSnapshot?.ReminderPlan is not { } plan)
        {
            return;
        }

        await SavePlanAsync(plan.WithUsual(_firstRunStart), PlanFirstRunNote);
    }

    private void PlanFooter_Click(object sender, RoutedEventArgs e)
    {
        OpenPlan(null);
    }

    /// <summary>
    /// A null chore edits the household's usual start, and a chore edits that chore's own start.
    /// The method returns silently without a plan. It closes settings first so only one overlay is
    /// open.
    /// </summary>
    private void OpenPlan(ChoreOccurrence? chore)
    {
        if (_renderedSnapshot is not { ReminderPlan: { } home })
        {
            return;
        }

        if (SettingsLayer.Visibility == Visibility.Visible)
        {
            CloseSettings();
        }

        _planChore = chore;
        // For a chore that has no own start, `_planChoice` becomes null, which is the value
        // carried by the "same as others" row. That row is therefore the one checked.
        _planChoice = chore is null
            ? home.StartMinutes
            : home.HasOwnStart(chore.Id) ? home.StartFor(chore.Id) : null;
        var zone = _renderedSnapshot.Policy.TimeZoneIdentifier;
        PlanEyebrow.Text = GatesCopy.Plan.Title;
        PlanEyebrow.Visibility = chore is null ? Visibility.Collapsed : Visibility.Visible;
        PlanTitle.Text = chore?.Title ?? GatesCopy.Plan.FooterLink;
        PlanMeta.Text = chore is null
            ? ""
            : $"{GatesCopy.ChoreDueBefore(GatesCopy.ZoneName(chore.Zone))} · {GatesCopy.ChoreDue(chore.DueAt, zone)}";
        PlanMeta.Visibility = chore is null ? Visibility.Collapsed : Visibility.Visible;
        PlanTodayCard.Visibility = chore is null ? Visibility.Collapsed : Visibility.Visible;
        PlanSentence.Visibility = chore is null ? Visibility.Visible : Visibility.Collapsed;
        PlanAllNote.Visibility = chore is null ? Visibility.Visible : Visibility.Collapsed;
        PlanError.Text = "";

        PlanChoices.Children.Clear();
        RadioButton? checkedRow = null;
        // The null entry, meaning "inherit the usual start", is offered only in the per-chore
        // dialog. The all-chores dialog lists only `ReminderPlan.Starts`.
        var choices = new List<int?>();
        if (chore is not null)
        {
            choices.Add(null);
        }
        choices.AddRange(ReminderPlan.Starts.Select(start => (int?)start));
        foreach (var start in choices)
        {
            var label = start is { } minutes
                ? GatesCopy.Plan.Choice(minutes)
                : GatesCopy.Plan.SameAsOthers(home.StartMinutes);
            var row = new RadioButton
            {
                GroupName = "PlanDialog",
                Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
                Style = (Style)FindResource("PlanRow"),
                IsChecked = start == _planChoice,
            };
            // The null row gets the automation id `PlanChoiceUsual`, and every other row gets
            // `PlanChoice` followed by its minutes.
            row.SetValue(AutomationProperties.AutomationIdProperty, $"PlanChoice{start?.ToString() ?? "Usual"}");
            AutomationProperties.SetName(row, label);
            row.Checked += (_, _) =>
            {
                _planChoice = start;
                RenderPlanPreview();
            };
            // Remembered so focus lands on the current selection. If `_planChoice` matches no row,
            // for example a stored start missing from `Starts`, focus falls back to the first row.
            if (start == _planChoice)
            {
                checkedRow = row;
            }
            PlanChoices.Children.Add(row);
        }

        RenderPlanPreview();
        PlanLayer.Visibility = Visibility.Visible;
        var focus = checkedRow ?? PlanChoices.Children.OfType<RadioButton>().FirstOrDefault();
        focus?.Focus();
    }

    /// <summary>
    /// In chore mode it writes only `PlanTodayTimes` and returns. Otherwise it writes
    /// `PlanSentence`. In both modes a null choice resolves to the plan's usual start.
    /// </summary>
    private void RenderPlanPreview()
    {
        if (_renderedSnapshot is not { } snapshot)
        {
            return;
        }

        var home = (snapshot.ReminderPlan ?? ReminderPlan.Default).StartMinutes;
        if (_planChore is { } chore)
        {
            PlanTodayTimes.Text = GatesCopy.Plan.TodayTimes(
                chore,
                _planChoice ?? home,
                snapshot.Policy);
            return;
        }

        PlanSentence.Text = GatesCopy.Plan.Sentence(snapshot, _planChoice ?? home);
    }

    /// <summary>
    /// Clearing `_planChore` stops `RenderPlan` from updating the hidden dialog. Focus goes back to
    /// the embedded page, then the themed browser, then the footer link, whichever is present
    /// first.
    /// </summary>
    private void ClosePlan()
    {
        PlanLayer.Visibility = Visibility.Collapsed;
        _planChore = null;
        if (_embeddedPage is { } page)
        {
            page.FocusPage();
        }
        else if (ThemedDashboard.Visibility == Visibility.Visible)
        {
            ThemedDashboard.BrowserControl.Focus();
        }
        else
        {
            PlanFooterLink.Focus();
        }
    }

    private void PlanCancel_Click(object sender, RoutedEventArgs e)
    {
        ClosePlan();
    }

    private void PlanScrim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ClosePlan();
    }

    /// <summary>
    /// `_savingPlan` blocks a second save while one is in flight. A snapshot without a plan leaves
    /// nothing to edit.
    /// </summary>
    private async void PlanSave_Click(object sender, RoutedEventArgs e)
    {
        if (_savingPlan || _renderedSnapshot?.ReminderPlan is not { } existing)
        {
            return;
        }

        // The chore path passes `_planChoice` unchanged, including null for the "same as others"
        // row. The all-chores path substitutes the current usual start if the choice is null.
        var plan = _planChore is { } chore
            ? existing.WithChore(chore.Id, _planChoice)
            : existing.WithUsual(_planChoice ?? existing.StartMinutes);
        // The dialog closes only after a successful save. On failure it stays open with the
        // message in `PlanError`.
        if (await SavePlanAsync(plan, PlanError))
        {
            ClosePlan();
        }
    }

    /// <summary>
    /// Sends the whole plan (usual start plus chore overrides) as one `reminderPlan` command and
    /// returns true only when the service answers Ok. Both save buttons are disabled during the
    /// call and re-enabled in `finally`, whatever the outcome. The caller supplies the TextBlock,
    /// so each editor shows its own error.
    /// </summary>
    private async Task<bool> SavePlanAsync(ReminderPlan plan, TextBlock errorText)
    {
        _savingPlan = true;
        PlanFirstRunSave.IsEnabled = false;
        PlanSaveButton.IsEnabled = false;
        try
        {
            var response = await _pipe.SendAsync(new
            {
                command = "reminderPlan",
                startMinutes = plan.StartMinutes,
                chores = plan.Chores,
            });
            if (!response.Ok)
            {
                // A service error is shown as given. The fixed wording is used only when the
                // service sent none.
                errorText.Text = response.Error ?? "Not saved. Try again in a moment.";
                return false;
            }

            // Dropping the chore cache key forces the chore list to re-render on this refresh,
            // because new reminder times may not change whatever that key is built from.
            _choresKey = null;
            await RefreshAsync();
            return true;
        }
        catch (Exception error)
        {
            DesktopLog.Error("Gates.Desktop.MainWindow", "Time Gates could not save the reminder plan", error);
            errorText.Text = "Time Gates cannot reach its Windows service. Reopen Time Gates and try again.";
            return false;
        }
        finally
        {
            _savingPlan = false;
            PlanFirstRunSave.IsEnabled = true;
            PlanSaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Uses the sent or added-by-you label when `SentWhen` gives one, passing
    /// `DateTimeOffset.MinValue` as the time. Otherwise it shows "due before" the zone name and the
    /// due clock time in the policy time zone.
    /// </summary>
    private static string? LaterWhen(ChoreOccurrence chore, string timeZone)
    {
        return SentWhen(chore, DateTimeOffset.MinValue, timeZone)
            ?? $"{GatesCopy.ChoreDueBefore(GatesCopy.ZoneName(chore.Zone))} · {PolicyTime.Clock(chore.DueAt, timeZone)}";
    }

    /// <summary>
    /// Returns null for a null or non-outstanding chore, and for one that was neither sent nor
    /// added by the kid. When a chore is both sent and added by the kid, the sent label wins
    /// because it is checked first.
    /// </summary>
    private static string? SentWhen(ChoreOccurrence? chore, DateTimeOffset now, string timeZone)
    {
        if (chore?.IsOutstanding != true)
        {
            return null;
        }

        if (chore.Sent)
        {
            return $"{SendTask.When(chore, now, timeZone)} · {GatesCopy.SendTask.FromParent(chore.SentBy)}";
        }
        if (chore.AddedByKid)
        {
            return $"{SendTask.When(chore, now, timeZone)} · {GatesCopy.SendTask.AddedByYou}";
        }

        return null;
    }

    /// <summary>
    /// For a reopened chore it prefers "done at X, reopened at Y" when both times exist, then
    /// "reopened at Y" alone. If neither time is set, it falls back to the same text any other
    /// chore gets.
    /// </summary>
    private static string DueNowWhen(ChoreOccurrence? chore, DateTimeOffset now, string timeZone)
    {
        if (chore?.State == ChoreState.Reopened)
        {
            return chore.DoneAt is { } done && chore.ReopenedAt is { } reopened
                ? GatesCopy.DoneThenReopened(
                    PolicyTime.Clock(done, timeZone),
                    PolicyTime.Clock(reopened, timeZone))
                : chore.ReopenedAt is { } reopenedOnly
                    ? GatesCopy.ReopenedAt(PolicyTime.Clock(reopenedOnly, timeZone))
                    : SentWhen(chore, now, timeZone) ?? GatesCopy.ChoreWhen(chore, now, timeZone);
        }

        return SentWhen(chore, now, timeZone) ?? GatesCopy.ChoreWhen(chore, now, timeZone);
    }

    /// <summary>
    /// Rebuilds the page buttons only when the bounty count, shopping count or layout changes. The
    /// key is a slash-joined string; a null shopping count adds an empty segment, so 3 bounties, no
    /// shopping list and wide layout give "3//False".
    /// </summary>
    private void RenderPages(int bountiesAvailable)
    {
        var shopping = _response?.Snapshot?.ShoppingToBuy;
        var key = $"{bountiesAvailable}/{shopping}/{_narrow}";
        if (key == _pagesKey)
        {
            return;
        }

        _pagesKey = key;
        ChecklistButton.Content = DashboardRows.PageRow(
            "ChecklistIcon",
            GatesCopy.OpenChecklist,
            followsRoute: false,
            narrow: _narrow);
        BountiesButton.Content = DashboardRows.PageRow(
            "StarIcon",
            GatesCopy.BountyBoardRow(bountiesAvailable),
            followsRoute: false,
            narrow: _narrow);
        BankButton.Content = DashboardRows.PageRow(
            "BankIcon",
            GatesCopy.YourBank,
            followsRoute: false,
            narrow: _narrow);
        // No shopping count hides the shopping button. Its content is still built, using 0, so it
        // is ready if it becomes visible.
        ShoppingButton.Visibility = shopping is null ? Visibility.Collapsed : Visibility.Visible;
        ShoppingButton.Content = DashboardRows.PageRow(
            "ShoppingIcon",
            GatesCopy.ShoppingRow(shopping ?? 0),
            followsRoute: false,
            narrow: _narrow);
        OnlineButton.Content = DashboardRows.PageRow(
            "ExternalIcon",
            GatesCopy.YourPlanOnline,
            followsRoute: true,
            narrow: _narrow);
        // The button content is a built element, so screen-reader names are set separately to the
        // same text as the visible labels.
        AutomationProperties.SetName(ChecklistButton, GatesCopy.OpenChecklist);
        AutomationProperties.SetName(BountiesButton, GatesCopy.BountyBoardRow(bountiesAvailable));
        AutomationProperties.SetName(BankButton, GatesCopy.YourBank);
        AutomationProperties.SetName(ShoppingButton, GatesCopy.ShoppingRow(shopping ?? 0));
        AutomationProperties.SetName(OnlineButton, GatesCopy.YourPlanOnline);
    }

    /// <summary>
    /// Keeps the snapshot and response for later re-renders. The first row names the app in the
    /// foreground and its group. When no foreground app is known, it names Time Gates with the
    /// "tempo" group.
    /// </summary>
    private void RenderSeeing(DashboardSnapshot snapshot, LocalResponse response)
    {
        _seeingSnapshot = snapshot;
        _seeingResponse = response;
        var holding = _lastForeground is { } fg
            ? $"{GatesCopy.HeldAppName(fg.Name, fg.Executable) ?? fg.Executable} · {GatesCopy.GroupName(response.CurrentCluster)}"
            : $"Time Gates · {GatesCopy.GroupName("tempo")}";
        var rows = new List<(string Name, string Detail)>
        {
            (holding, Vocabulary.Current.Text("copy.countdownNow")),
        };
        foreach (var app in snapshot.Apps)
        {
            // Zero recorded minutes reads "less than 1 min" rather than "0 min".
            rows.Add((app.Name, app.Minutes == 0 ? "less than 1 min today" : $"{app.Minutes} min today"));
        }
        var controls = snapshot.Policy.WebsiteControls;
        // The extension status row appears only when website controls exist and either tracking is
        // on or at least one domain is blocked.
        if (controls is not null && (controls.TrackingEnabled || controls.BlockedDomains.Count > 0))
        {
            rows.Add((
                "Website controls",
                response.WebsiteConnected
                    ? "Browser extension connected"
                    : "Browser extension not connected"));
        }
        foreach (var site in response.WebsiteUsage ?? Array.Empty<WebsiteUsage>())
        {
            rows.Add((site.Domain, $"{site.Seconds / 60} min today"));
        }
        RenderSeeingRows(rows);
    }

    /// <summary>
    /// The detail text is docked right and added first, so the name fills the remaining width and
    /// is trimmed with an ellipsis when it does not fit.
    /// </summary>
    private static UIElement SeeingRow(string name, string detail)
    {
        var grid = new DockPanel { LastChildFill = true, Height = 26 };
        var time = new TextBlock
        {
            Text = detail,
            FontSize = 13,
            Foreground = Paint("Muted"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(time, Dock.Right);
        grid.Children.Add(time);
        grid.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return grid;
    }

    private void ApplyLayout()
    {
        // Narrow means a measured width below 700. A width of 0, before the first measure, counts
        // as wide: 650 gives narrow, while 0 and 700 give wide.
        var narrow = PageRoot.ActualWidth is > 0 and < 700;
        // Skips work when the mode is unchanged, but always runs once, because `_layoutApplied`
        // starts false.
        if (narrow == _narrow && _layoutApplied)
        {
            return;
        }

        _narrow = narrow;
        _layoutApplied = true;
        Page.Margin = narrow ? new Thickness(16, 10, 16, 8) : new Thickness(24, 16, 24, 12);
        Columns.Margin = new Thickness(0, narrow ? 6 : 12, 0, 0);
        // In narrow mode the side column collapses to zero width and the side content moves to row
        // 1 of column 0, beneath the chores.
        RightColumnWidth.Width = narrow ? new GridLength(0) : new GridLength(284);
        ChoreColumn.Margin = narrow ? new Thickness(0) : new Thickness(0, 0, 12, 0);
        Grid.SetColumn(SideColumn, narrow ? 0 : 1);
        Grid.SetRow(SideColumn, narrow ? 1 : 0);
        PagesCard.Background = narrow ? Brushes.Transparent : Paint("CardFill");
        PagesCard.BorderThickness = new Thickness(narrow ? 0 : 1);
        PagesCard.Padding = new Thickness(narrow ? 0 : 6);
        PageButtons.Columns = narrow ? 2 : 1;
        foreach (var button in new[] { ChecklistButton, BountiesButton, BankButton, ShoppingButton, OnlineButton })
        {
            button.Style = (Style)FindResource(narrow ? "PageTileButton" : "ListRowButton");
            // In the wide list the last (online) button has no bottom gap, and the other buttons
            // are separated by 2.
            button.Margin = narrow ? new Thickness(0, 0, 8, 8) : new Thickness(0, 0, 0, button == OnlineButton ? 0 : 2);
            button.Background = narrow
                ? Paint("CardFill")
                : ReferenceEquals(button, ChecklistButton) ? Paint("Soft") : Brushes.Transparent;
        }
        FeedbackText.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        FeedbackButton.Padding = narrow ? new Thickness(8, 0, 8, 0) : new Thickness(14, 0, 14, 0);
        foreach (var card in new[] { FromLastNightCard, DueNowCard, LaterCard })
        {
            card.Padding = narrow ? new Thickness(14, 10, 14, 10) : new Thickness(14, 12, 14, 12);
        }
        // Button padding is part of the page's measured height, so a geometry
        // switch must re-measure to keep the page honestly contained.
        _pagesKey = null;
        _choresKey = null;
        // Re-renders chores and pages from the current snapshot when both it and the band exist.
        // Otherwise only the pages are rendered, showing zero bounties.
        if (_renderedSnapshot is { } snapshot && _band is { } band)
        {
            RenderChores(snapshot, band);
            RenderPages(snapshot.Bounties.AvailableCount);
        }
        else
        {
            RenderPages(0);
        }
        // Gaps are applied after rendering because rendering decides which cards are visible. The
        // height fit runs last, once the margins are final.
        ApplyGaps();
        FitPage();
    }

    // Every visible card keeps its own bottom gap (cards stay Top-aligned, so a
    // stretched column can never swallow it); in two columns the last chore
    // card sheds its gap so no empty band follows it.
    private void ApplyGaps()
    {
        // 6 in narrow mode and 12 in wide mode. Only visible cards get a gap.
        var gap = _narrow ? 6d : 12d;
        foreach (var card in ChoreColumn.Children.OfType<FrameworkElement>().Concat(SideColumn.Children.OfType<FrameworkElement>())
                     .Where(card => card.Visibility == Visibility.Visible)
                     .ToArray())
        {
            card.Margin = new Thickness(0, 0, 0, gap);
        }
        if (!_narrow)
        {
            ChoreColumn.Children.OfType<FrameworkElement>()
                .LastOrDefault(card => card.Visibility == Visibility.Visible)
                ?.Margin = new Thickness(0);
            PagesCard.Margin = new Thickness(0);
        }
        else
        {
            // Narrow reflow stacks PagesCard under the chores; the negative
            // right margin absorbs the tiles' own right gap.
            PagesCard.Margin = new Thickness(0, 0, -8, 0);
        }
    }

    /// <summary>
    /// The page is at least as tall as the viewport minus its own vertical margins, never less than
    /// 0. For example, a 600 viewport with wide margins of 16 and 12 gives 572.
    /// </summary>
    private void FitPage()
    {
        Page.MinHeight = Math.Max(
            0,
            Dashboard.ViewportHeight - Page.Margin.Top - Page.Margin.Bottom);
    }

    /// <summary>
    /// A chore carried from last night passes its date key so the page targets that day's
    /// occurrence, and other chores pass null. If `page` returns no address, only a status message
    /// is shown.
    /// </summary>
    private Task OpenChorePageAsync(ChoreOccurrence chore, Func<string, string?, Uri?> page)
    {
        var uri = page(chore.Id, chore.FromLastNight ? chore.DateKey : null);
        if (uri is null)
        {
            ActionStatusText.Text = "Time Gates could not open that page. Ask a parent.";
            return Task.CompletedTask;
        }
        return OpenChecklistAsync(chore.Id, uri, title: null);
    }

    /// <summary>
    /// A null photo clears the stored photo once; later nulls return early. A new id is fetched
    /// unless it was already found unreadable. The same id, or a known-unreadable one, returns
    /// without touching the UI.
    /// </summary>
    private async Task UpdateChorePhotoAsync(ChorePhotoView? photo)
    {
        if (photo is null)
        {
            if (_chorePhoto is null)
            {
                return;
            }

            _chorePhoto = null;
            _chorePhotoImage = null;
        }
        else if (_chorePhoto?.Id != photo.Id && _unreadableChorePhotoId != photo.Id)
        {
            LocalResponse response;
            try
            {
                response = await _pipe.SendAsync(new
                {
                    command = "chorePhoto",
                    choreId = photo.Id,
                });
            }
            catch (Exception)
            {
                return;
            }

            // The fetch counts only when the reply carries data for the same id and that data
            // decodes to an image.
            if (response.ChorePhoto is { Data: { } data } loaded
                && loaded.Id == photo.Id
                && ChorePhotoImage.Decode(data) is { } image)
            {
                // Keeps the photo's details without its raw bytes. The decoded image is held
                // separately.
                _chorePhoto = loaded with { Data = null };
                _chorePhotoImage = image;
            }
            else
            {
                // An honest miss, not a transport failure or another chore's
                // image: do not re-ask the service on every refresh.
                _unreadableChorePhotoId = photo.Id;
                _chorePhoto = null;
                _chorePhotoImage = null;
            }
        }
        else
        {
            return;
        }

        // Shared by the clear path and both fetch outcomes. The panel is shown only when a decoded
        // image exists, and the indicators receive the same pair.
        ReceivedPhotoImage.Source = _chorePhotoImage;
        ReceivedPhotoCaption.Text = _chorePhoto is { } caption
            ? GatesCopy.PhotoReceived(caption.ChoreTitle, caption.DeviceName)
            : "";
        ReceivedPhotoPanel.Visibility = _chorePhotoImage is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        _indicators.SetReceivedPhoto(_chorePhoto, _chorePhotoImage);
    }

    /// <summary>
    /// The button is disabled during the call to block repeat clicks. Any exception message goes to
    /// the status line, and the button is re-enabled in `finally`.
    /// </summary>
    private async Task CheckChoreAsync(string choreId, Button button)
    {
        button.IsEnabled = false;
        try
        {
            await CheckChoreActionAsync(choreId);
        }
        catch (Exception error)
        {
            ActionStatusText.Text = error.Message;
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void AddTask_Click(object sender, RoutedEventArgs e)
    {
        // `_addingTask` blocks opening a second dialog. It is cleared in `finally` once
        // `AddTaskDialog.Show` returns.
        if (_addingTask || _renderedSnapshot is not { } snapshot)
        {
            return;
        }

        _addingTask = true;
        try
        {
            // The callback returns null on success, or error text for the dialog to show. The
            // status line reads "adding" only while the request runs.
            AddTaskDialog.Show(this, snapshot, async task =>
            {
                ActionStatusText.Text = GatesCopy.SendTask.Adding;
                try
                {
                    var response = await _pipe.SendAsync(new
                    {
                        command = "addOwnTask",
                        id = task.Id,
                        title = task.Title,
                        dueTime = task.DueTime,
                        dueZone = task.DueZone,
                        requestId = task.RequestId,
                    });
                    ActionStatusText.Text = "";
                    if (!response.Ok)
                    {
                        return response.Error ?? GatesCopy.SendTask.AddFailed;
                    }
                    await RefreshAsync();
                    return null;
                }
                catch (Exception error)
                {
                    DesktopLog.Error("Gates.Desktop.MainWindow", "An own task could not be added", error);
                    ActionStatusText.Text = "";
                    return GatesCopy.SendTask.AddFailed;
                }
            });
        }
        finally
        {
            _addingTask = false;
        }
    }

    /// <summary>
    /// A rejection from the service is turned into an exception so it shares the catch that shows
    /// the message. Reminder notifications for the chore are suppressed only after the service
    /// confirms the archive. Each call sends a fresh 32-digit hex request id.
    /// </summary>
    private async Task RemoveOwnTaskAsync(string choreId, Button button)
    {
        button.IsEnabled = false;
        try
        {
            var response = await _pipe.SendAsync(new
            {
                command = "archiveOwnTask",
                id = choreId,
                requestId = Guid.NewGuid().ToString("N"),
            });
            if (!response.Ok)
            {
                throw new InvalidOperationException(response.Error ?? GatesCopy.SendTask.RemoveFailed);
            }
            _reminderNotifications.SuppressChore(choreId);
            await RefreshAsync();
        }
        catch (Exception error)
        {
            ActionStatusText.Text = error.Message;
        }
        finally
        {
            button.IsEnabled = true;
        }
    }
}
