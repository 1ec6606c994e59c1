/*
 * Renders the kid's dashboard in one of two forms: a themed page shown through ThemedDashboard, or
 * native WPF panels for the status band, status line, chore sections and parent sign-in card.
 * RenderThemedDashboardAsync picks the form and otherwise falls back to the native Dashboard.
 * BuildThemedDashboardModel assembles an anonymous object tree for the page, partly from text that
 * the native render methods already wrote into their controls, so the page carries whatever those
 * methods set last. Both forms split chores with DashboardChores.For into last-night, due-now and
 * later sections. They share window state such as _band, _response, _themedDashboardFailed,
 * _chorePhotoImage, _choresKey, _narrow and _parentSignInSeen.
 */
namespace Gates.Desktop;

using Gates.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Linq;

public partial class MainWindow : Window
{
    /// <summary>
    /// Decides whether the themed page or the native dashboard is visible, and feeds the page a
    /// fresh model when the theme applies.
    /// </summary>
    private async Task RenderThemedDashboardAsync(DashboardSnapshot snapshot, LocalResponse response)
    {
        var appearance = ((App)Application.Current).Appearance;
        // The theme is skipped when unpaired, not themed, after an earlier theme failure, when an
        // update is needed, in own mode, or while a chore photo image is open. The native
        // dashboard then shows only when paired, with no update needed and not in own mode.
        if (!response.Paired || !appearance.IsThemed || _themedDashboardFailed ||
            response.NeedsUpdate || response.OwnMode || _chorePhotoImage is not null)
        {
            ThemedDashboard.Visibility = Visibility.Collapsed;
            Dashboard.Visibility = response.Paired && !response.NeedsUpdate && !response.OwnMode
                ? Visibility.Visible
                : Visibility.Collapsed;
            return;
        }

        try
        {
            await ThemedDashboard.ShowAsync(BuildThemedDashboardModel(snapshot, response, appearance.Choice));
            // A slow source read can land after a failed open recorded itself or
            // after OK refreshed the snapshot; only the newest decision may show
            // either the theme or the statement it belongs to.
            if (_response is not { Paired: true, NeedsUpdate: false, OwnMode: false } ||
                !appearance.IsThemed || _themedDashboardFailed || _chorePhotoImage is not null)
            {
                return;
            }
            // When the browser is ready, only the page shows. While it is still starting, both are
            // marked visible, so the native dashboard keeps its content until the page is ready.
            // If the browser is neither ready nor starting, only the native dashboard shows.
            var browserReady = ThemedDashboard.BrowserReady;
            Dashboard.Visibility = browserReady ? Visibility.Collapsed : Visibility.Visible;
            ThemedDashboard.Visibility = browserReady || ThemedDashboard.BrowserStarting
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch (Exception error)
        {
            // Any failure sets _themedDashboardFailed, and every later call then takes the early
            // native path. The fallback check reads _response rather than the parameter, because
            // the response may have changed during the await.
            DesktopLog.Error("Gates.Desktop.MainWindow", "The selected dashboard theme could not start", error);
            _themedDashboardFailed = true;
            RenderAppearanceChoices();
            ThemedDashboard.Visibility = Visibility.Collapsed;
            Dashboard.Visibility = _response is { Paired: true, NeedsUpdate: false, OwnMode: false }
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Builds the page model from the snapshot, the response and the chosen theme id, reusing the
    /// same copy and section rules as the native screen.
    /// </summary>
    private object BuildThemedDashboardModel(DashboardSnapshot snapshot, LocalResponse response, string theme)
    {
        // The band cached in _band is reused when present; otherwise it is computed from the
        // snapshot and the response's protection fields.
        var band = _band ?? StatusBands.For(
            snapshot,
            response.ProtectionMode,
            response.FailedOpenReason,
            response.PasswordOff);
        // The same call and the same setup flag as RenderChores, so both forms sort chores into
        // identical sections.
        var sections = DashboardChores.For(snapshot.Chores, snapshot.ServerTime, PlanFirstRunCard.Visibility == Visibility.Visible);
        string? primary = sections.Primary?.Id;
        // An ordinal set, so that each card's holding check is a direct lookup rather than a list
        // scan.
        var holding = band.HoldingChoreIds.ToHashSet(StringComparer.Ordinal);
        string zone = snapshot.Policy.TimeZoneIdentifier;
        var now = snapshot.ServerTime;

        var sectionModels = new List<object>();
        // This section appears only when overdue or excused chores exist. Overdue cards come
        // first, then the excused ones. An overdue chore with no OverdueSince is timed from its
        // DueAt. The cadence caption appears only under the DontBlock policy.
        if (sections.FromLastNight.Count + sections.ExcusedFromLastNight.Count > 0)
        {
            sectionModels.Add(new
            {
                id = "last-night",
                title = GatesCopy.ChoreFromLastNight,
                caption = snapshot.Policy.DontBlock ? GatesCopy.ReminderCadence : null,
                chores = sections.FromLastNight.Select(chore => ThemedChoreCard(
                    chore, snapshot, primary, holding, GatesCopy.OverdueSince(chore.OverdueSince ?? chore.DueAt, now, zone)))
                    .Concat(sections.ExcusedFromLastNight.Select(chore => ThemedExcusedChoreCard(chore, snapshot)))
                    .ToArray()
            });
        }
        if (sections.DueNow.Count > 0)
        {
            sectionModels.Add(new
            {
                id = "due-now",
                title = GatesCopy.DueNowHeading,
                caption = (string?)null,
                chores = sections.DueNow.Select(chore => ThemedChoreCard(
                    chore, snapshot, primary, holding, DueNowWhen(chore, now, zone))).ToArray()
            });
        }
        // The later section is always added, even with no chores. It offers the reminder plan but
        // hides say-when and excuse actions. Its "more" text is null unless MoreLater is above
        // zero.
        sectionModels.Add(new
        {
            id = "later",
            title = GatesCopy.LaterToday,
            more = sections.MoreLater > 0 ? GatesCopy.MoreChores(sections.MoreLater) : null,
            chores = sections.Later.Select(chore => ThemedChoreCard(
                chore,
                snapshot,
                primary,
                holding,
                LaterWhen(chore, zone),
                allowReminderPlan: true,
                showCommitmentActions: false)).ToArray()
        });

        // The display name of the theme whose Id matches ordinally, or null when none matches.
        var selectedTheme = ((App)Application.Current).Appearance.Themes
            .FirstOrDefault(candidate => string.Equals(candidate.Id, theme, StringComparison.Ordinal))?.Name;
        // The line is copied from StatusLineText, so it is whatever RenderStatusLine wrote last.
        // canChangePlan is the footer link text only while that link is visible on the native
        // screen.
        var status = new
        {
            line = StatusLineText.Text,
            version = GatesCopy.VersionLine(BuildIdentity.Version, BuildIdentity.BuildID),
            canChangePlan = PlanFooterLink.Visibility == Visibility.Visible
                ? GatesCopy.Plan.FooterLink
                : null
        };
        // Text the native code sets on its screen, carried across by the model
        // builder so the page is built from what one place already said.
        return new
        {
            theme,
            selectedTheme,
            kidName = snapshot.KidName,
            band = new
            {
                tone = band.Tone.ToString().ToLowerInvariant(),
                eyebrow = band.Eyebrow,
                title = band.Title,
                detail = band.Detail,
                count = band.Count,
                countCaption = band.CountCaption,
                note = band.Note,
                offersRestart = band.OffersRestart,
                restart = GatesCopy.RestartTempo,
                turnOn = GatesCopy.PcTurnOnNow,
                offersTurnOn = band.OffersTurnOn
            },
            sections = sectionModels,
            screenTime = ThemedScreenTimeCards(snapshot, response),
            plan = BuildThemedReminderPlan(snapshot),
            playPicks = new[]
            {
                new { id = "checklist", title = GatesCopy.OpenChecklist, count = (int?)null },
                new { id = "bounties", title = GatesCopy.BountyBoard, count = (int?)snapshot.Bounties.AvailableCount },
                new { id = "bank", title = GatesCopy.YourBank, count = (int?)null },
                new { id = "online", title = GatesCopy.YourPlanOnline, count = (int?)null }
            },
            status,
            actionStatus = ActionStatusText.Text,
            feedback = GatesCopy.FeedbackButton,
            settings = GatesCopy.SettingsAndTroubleshooting,
            parentSignIn = snapshot.ParentSignIn is { } parentSignIn
                ? new
                {
                    pairingId = parentSignIn.PairingId,
                    eyebrow = ParentSignInEyebrow.Text,
                    title = parentSignIn.Title,
                    body = parentSignIn.Body,
                    displayCode = parentSignIn.DisplayCode,
                    nextCode = ParentSignInNextCode.Text,
                    notThem = parentSignIn.NotThem
                }
                : null
        };
    }

    /// <summary>
    /// Lists a chore's page actions in a fixed order: example photo, check, say-when, excuse, plan.
    /// At most one action is marked primary: the check action of the chore whose id equals primary.
    /// </summary>
    private object[] ThemedChoreActions(
        ChoreOccurrence chore,
        DashboardSnapshot snapshot,
        string? primary,
        bool holding,
        bool showCommitmentActions)
    {
        var actions = new List<object>();
        if (chore.HasExamplePhoto)
        {
            actions.Add(new { action = "open-example", label = GatesCopy.ExamplePhotoKidTitle, primary = false });
        }
        // A chore that still needs a photo gets no check action. A held chore is labelled "done"
        // instead of "check".
        if (chore.IsOutstanding && !chore.NeedsPhoto)
        {
            actions.Add(new
            {
                action = "check-chore",
                label = holding ? GatesCopy.ChoreDoneButton : GatesCopy.ChoreCheckButton,
                primary = chore.Id == primary
            });
        }
        if (showCommitmentActions && chore.IsOutstanding)
        {
            actions.Add(new
            {
                action = "open-say-when",
                label = chore.Commitment is null ? GatesCopy.SayWhenButton : GatesCopy.ChangeSaidWhen,
                primary = false
            });
            // Excuse is offered when there is no request, or when the request is in any state
            // other than pending or excused.
            if (snapshot.ExcuseRequestFor(chore) is not { State: ExcuseRequestState.Pending or ExcuseRequestState.Excused })
            {
                actions.Add(new { action = "open-excuse", label = GatesCopy.ExcuseButton, primary = false });
            }
        }
        // The plan action needs both a reminder plan and an outstanding chore. Its label names the
        // start for that chore id.
        if (snapshot.ReminderPlan is not null && chore.IsOutstanding)
        {
            actions.Add(new
            {
                action = "open-plan",
                label = GatesCopy.Plan.Line(snapshot.ReminderPlan.StartFor(chore.Id)),
                primary = false
            });
        }
        return actions.ToArray();
    }

    /// <summary>
    /// Returns null when ReminderPlan.AsksHere says the plan is not asked for here. Start values
    /// and selectedStart are the ToString forms of the start options and _firstRunStart. The note
    /// falls back to AllChoresNote when the native note text is empty.
    /// </summary>
    private object? BuildThemedReminderPlan(DashboardSnapshot snapshot)
    {
        if (!ReminderPlan.AsksHere(snapshot)) return null;
        return new
        {
            firstRun = GatesCopy.Plan.FirstRun,
            startLabel = GatesCopy.Plan.StartLabel,
            starts = ReminderPlan.Starts.Select(start => new
            {
                value = start.ToString(),
                label = GatesCopy.Plan.Choice(start),
            }).ToArray(),
            selectedStart = _firstRunStart.ToString(),
            sentence = GatesCopy.Plan.Sentence(snapshot, _firstRunStart),
            note = PlanFirstRunNote.Text.Length > 0
                ? PlanFirstRunNote.Text
                : GatesCopy.Plan.AllChoresNote,
            save = GatesCopy.Plan.Save,
        };
    }

    /// <summary>
    /// Returns the first chore whose Id matches ordinally. Returns null when id is null or no chore
    /// matches.
    /// </summary>
    private static ChoreOccurrence? FindThemedChore(DashboardSnapshot? snapshot, string? id) =>
        id is null ? null : snapshot!.Chores.FirstOrDefault(chore => string.Equals(chore.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Fills the native parent sign-in card, or hides it and forgets the first-seen record when the
    /// snapshot has none.
    /// </summary>
    private void RenderParentSignIn(DashboardSnapshot snapshot)
    {
        if (snapshot.ParentSignIn is not { } signIn)
        {
            ParentSignInCard.Visibility = Visibility.Collapsed;
            _parentSignInSeen = null;
            return;
        }

        // "Not seen before" is a per-pairing fact.
        if (_parentSignInSeen?.PairingId != signIn.PairingId)
        {
            // The first-seen time comes from the server time of the snapshot that first showed
            // this pairing. It stays put across refreshes of the same pairing, and a different
            // pairing id starts a new record.
            _parentSignInSeen = (signIn.PairingId, snapshot.ServerTime);
        }
        var zone = snapshot.Policy.TimeZoneIdentifier;
        ParentSignInEyebrow.Text = GatesCopy.ParentSignInEyebrow(_parentSignInSeen.Value.FirstSeen, zone);
        ParentSignInTitle.Text = signIn.Title;
        ParentSignInBody.Text = signIn.Body;
        ParentSignInCode.Text = signIn.DisplayCode;
        // "4 2 8 1 9 5" reads as six digits to a screen reader, not one number.
        AutomationProperties.SetName(ParentSignInCode, string.Join(' ', signIn.Code.ToCharArray()));
        // The next-code text is worked out from the code's change time relative to server time,
        // shown in the policy time zone.
        ParentSignInNextCode.Text = GatesCopy.ParentSignInNextCode(signIn.ChangesAt, snapshot.ServerTime, zone);
        ParentSignInNotThemButton.Content = signIn.NotThem;
        ParentSignInNotThemButton.Tag = signIn.PairingId;
        ParentSignInCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Styles the native status band from its tone, using palette key names passed to Paint. Open
    /// uses teal, Counting uses amber, and every other tone gets a soft fill, a Rule border and
    /// muted text.
    /// </summary>
    private void RenderBand(StatusBand band)
    {
        var (background, border, color) = band.Tone switch
        {
            BandTone.Open => ("TealSoft", (string?)null, "Teal"),
            BandTone.Counting => ("AmberSoft", (string?)null, "Amber"),
            _ => ("Soft", "Rule", "Muted")
        };
        ScreenTimeSummary.Background = Paint(background);
        ScreenTimeSummary.BorderBrush = border is null ? Brushes.Transparent : Paint(border);

        ZoneText.Text = band.Eyebrow;
        ZoneText.Foreground = Paint(color);
        ZoneText.Visibility = band.Eyebrow.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        BandIcon.Visibility = band.SaysProtectionOff ? Visibility.Visible : Visibility.Collapsed;
        Greeting.Text = band.Title;
        BandDetail.Text = band.Detail ?? "";
        BandDetail.Visibility = string.IsNullOrEmpty(band.Detail) ? Visibility.Collapsed : Visibility.Visible;

        SessionText.Text = band.Count ?? "";
        // In the Held tone the count text is drawn in Ink; otherwise it takes the tone colour.
        SessionText.Foreground = Paint(band.Tone == BandTone.Held ? "Ink" : color);
        SessionText.Visibility = band.Count is null ? Visibility.Collapsed : Visibility.Visible;
        LeftInText.Text = band.CountCaption ?? "";
        LeftInText.Visibility = band.Count is null ? Visibility.Collapsed : Visibility.Visible;

        BandRestartButton.Visibility = band.OffersRestart ? Visibility.Visible : Visibility.Collapsed;
        BandTurnOnButton.Visibility = band.OffersTurnOn ? Visibility.Visible : Visibility.Collapsed;
        // The right column collapses only when it would be empty: no count, no restart offer and
        // no turn-on offer.
        BandRight.Visibility = band.Count is null && !band.OffersRestart && !band.OffersTurnOn
            ? Visibility.Collapsed
            : Visibility.Visible;

        BandNoteText.Text = band.Note ?? "";
        BandNote.Visibility = band.Note is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Writes the native status line. It goes blank, and collapses, when the band already says
    /// protection is off, or when the mode is ScreenTimeOff, FailedOpen or Unknown.
    /// </summary>
    private void RenderStatusLine(LocalResponse response)
    {
        // The OFF band itself says "protection off", so this line must not add a
        // second credit for the same state; every other mode keeps its credit.
        var protectionOffInBand = _band?.SaysProtectionOff == true ||
                                  response.ProtectionMode is ProtectionMode.ScreenTimeOff or ProtectionMode.FailedOpen or ProtectionMode.Unknown;
        // The sync age is measured against the local clock (DateTimeOffset.UtcNow), not the
        // snapshot's server time.
        var line = protectionOffInBand
            ? ""
            : GatesCopy.StatusLine(response.LastSyncedAt, DateTimeOffset.UtcNow, response.ProtectionMode,
                response.Snapshot?.Policy.DontBlock == true, response.FailedOpenReason);
        StatusLineText.Text = line;
        // The icon shows only when the line is exactly the ProtectionOn text.
        StatusIcon.Visibility = line == GatesCopy.ProtectionOn ? Visibility.Visible : Visibility.Collapsed;
        StatusLine.Visibility = line.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RenderChores(DashboardSnapshot snapshot, StatusBand band)
    {
        // The screen only redraws when something a kid could actually see has
        // changed.
        var onSetup = PlanFirstRunCard.Visibility == Visibility.Visible;
        var sections = DashboardChores.For(snapshot.Chores, snapshot.ServerTime, onSetup);
        // The key holds every input that changes the rows. Minute buckets server time: 120 s and
        // 179 s both give 2, so relative times redraw at most once per server minute.
        var key = JsonSerializer.Serialize(new
        {
            snapshot.Chores,
            snapshot.ExcuseRequests,
            zone = snapshot.Policy.TimeZoneIdentifier,
            snapshot.PhotoDeviceName,
            snapshot.ReminderPlan,
            onSetup,
            held = band.HoldingChoreIds,
            narrow = _narrow,
            cadenceShown = snapshot.Policy.DontBlock,
            minute = snapshot.ServerTime.ToUnixTimeSeconds() / 60
        });
        // While a chore check is running, the method returns before storing the key. The first
        // call after the check therefore rebuilds even if the key is unchanged.
        if (_checkingChore || key == _choresKey)
        {
            return;
        }
        _choresKey = key;

        var zone = snapshot.Policy.TimeZoneIdentifier;
        var now = snapshot.ServerTime;
        var primary = sections.Primary?.Id;
        // One callback bundle shared by every row. The plan callback is null when the snapshot has
        // no reminder plan.
        ChoreRowActions actions = new(
            check: CheckChoreAsync,
            openChecklist: choreId => OpenChecklistAsync(choreId),
            sayWhen: chore => OpenChorePageAsync(chore, WebNavigation.SayWhenPage),
            excuse: chore => OpenChorePageAsync(chore, WebNavigation.ExcusePage),
            openTaskManager: () => OpenChecklistAsync(),
            plan: snapshot.ReminderPlan is null ? null : chore =>
            {
                OpenPlan(chore);
                return Task.CompletedTask;
            },
            removeTask: RemoveOwnTaskAsync
        );

        FromLastNightRows.Children.Clear();
        ExcusedRows.Children.Clear();
        // Only the first row of each list gets top: true. Overdue rows are highlighted as primary
        // or held from the band's holding ids.
        for (var index = 0; index < sections.FromLastNight.Count; index++)
        {
            var chore = sections.FromLastNight[index];
            FromLastNightRows.Children.Add(DashboardRows.Chore(chore, snapshot,
                GatesCopy.OverdueSince(chore.OverdueSince ?? chore.DueAt, now, zone),
                new ChoreRowLook(chore.Id == primary, band.HoldingChoreIds.Contains(chore.Id), _narrow, true, 14, null),
                actions,
                top: index == 0));
        }
        for (var index = 0; index < sections.ExcusedFromLastNight.Count; index++)
        {
            ExcusedRows.Children.Add(DashboardRows.Excused(sections.ExcusedFromLastNight[index], snapshot, top: index == 0));
        }
        // The cadence text shows only under DontBlock and only in the wide layout.
        CadenceText.Text = snapshot.Policy.DontBlock && _narrow == false ? GatesCopy.ReminderCadence : "";
        FromLastNightCard.Visibility = sections.FromLastNight.Count +
            sections.ExcusedFromLastNight.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Due now rows are a touch larger than Later's.
        DueNowRows.Children.Clear();
        for (var index = 0; index < sections.DueNow.Count; index++)
        {
            var chore = sections.DueNow[index];
            DueNowRows.Children.Add(DashboardRows.Chore(chore, snapshot,
                DueNowWhen(chore, now, zone),
                new ChoreRowLook(chore.Id == primary, band.HoldingChoreIds.Contains(chore.Id), _narrow, false, 15, null),
                actions,
                top: index == 0));
        }
        DueNowCard.Visibility = sections.DueNow.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The add-task entry in Later shows only when nothing is due now.
        LaterAddTask.Visibility = sections.DueNow.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        ChoresPanel.Children.Clear();
        var moreText = sections.MoreLater > 0 ? GatesCopy.MoreChores(sections.MoreLater) : null;
        // Compact layout: each Later chore on one row, the More link after
        // the last; the header and padding drop away.
        if (_narrow && !sections.NothingDue)
        {
            foreach (var chore in sections.Later)
            {
                ChoresPanel.Children.Add(CompactLaterRow(chore, snapshot, sections, actions));
            }
            ChoresHeading.Visibility = Visibility.Collapsed;
            ChoresPanel.Margin = new Thickness(0);
            // LaterMoreTop stays Collapsed: the link lives inline with that row.
        }
        else
        {
            for (var index = 0; index < sections.Later.Count; index++)
            {
                var chore = sections.Later[index];
                // Later rows in the wide layout are never marked primary or held. They carry the
                // plan line from PlanLine instead.
                ChoresPanel.Children.Add(DashboardRows.Chore(chore, snapshot, LaterWhen(chore, zone),
                    new ChoreRowLook(false, false, false, false, 14, PlanLine(snapshot, chore)),
                    actions,
                    top: index == 0));
            }
            ChoresHeading.Visibility = Visibility.Visible;
            // The top gap of 10 applies only when there is at least one Later row.
            ChoresPanel.Margin = new Thickness(0, sections.Later.Count == 0 ? 0 : 10, 0, 0);
        }
        NothingDuePanel.Visibility = sections.NothingDue ? Visibility.Visible : Visibility.Collapsed;
        // Above the list while chores remain; below it once nothing is due.
        LaterMoreTop.Content = moreText ?? "";
        // Example: with MoreLater of 3 and chores still due in the wide layout, the top link shows
        // the MoreChores text and the bottom one stays hidden. Once nothing is due, the two swap.
        LaterMoreTop.Visibility = moreText is not null && !sections.NothingDue && !_narrow
            ? Visibility.Visible : Visibility.Collapsed;
        LaterMoreBottom.Content = moreText ?? "";
        LaterMoreBottom.Visibility = moreText is not null && sections.NothingDue
            ? Visibility.Visible : Visibility.Collapsed;
        // The Later card stays visible with no Later rows when nothing is due.
        LaterCard.Visibility = sections.Later.Count > 0 || sections.NothingDue ? Visibility.Visible : Visibility.Collapsed;
        ApplyGaps();
    }

    // The narrow Later row, with a trailing "and N more" link.
    private UIElement CompactLaterRow(ChoreOccurrence chore, DashboardSnapshot snapshot,
                                      ChoreSections sections, ChoreRowActions actions)
    {
        // The action control is added first and docked right. The text stack, added last, fills
        // the remaining width because LastChildFill is set.
        var outer = new DockPanel { LastChildFill = true };
        var dock = DashboardRows.Control(chore, snapshot,
            new ChoreRowLook(false, false, true, false, 14, null), actions);
        DockPanel.SetDock(dock, Dock.Right);
        outer.Children.Add(dock);
        StackPanel shown = new() { Margin = new Thickness(0, 0, 14, 0) };
        shown.Children.Add(new TextBlock
        {
            Text = chore.Title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        var detail = new TextBlock
        {
            FontSize = 12.5,
            Foreground = Paint("Muted"),
            Margin = new Thickness(0, 3, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        detail.Inlines.Add(new Run(GatesCopy.LaterToday + " · " + LaterWhen(chore, snapshot.Policy.TimeZoneIdentifier)));
        // Only the last Later row gets the link, and only when MoreLater is above zero. For
        // example, MoreLater 2 gives "and 2 more", and clicking it opens the checklist.
        if (sections.MoreLater > 0 && chore == sections.Later[^1])
        {
            detail.Inlines.Add(new Run(" · "));
            Hyperlink link = new(new Run($"and {sections.MoreLater} more"))
            {
                Foreground = Paint("Teal"),
                TextDecorations = null
            };
            link.Click += async (_, _) => await OpenChecklistAsync();
            detail.Inlines.Add(link);
        }
        shown.Children.Add(detail);
        // The plan link is added only when PlanLink returns an element for this chore.
        var plan = DashboardRows.PlanLink(chore,
            new ChoreRowLook(false, false, true, false, 14, PlanLine(snapshot, chore)), actions);
        if (plan is not null)
        {
            shown.Children.Add(plan);
        }
        outer.Children.Add(shown);
        return outer;
    }

    /// <summary>
    /// Gives the plan text only for an outstanding chore that is still in the future. For example,
    /// a chore due 16:00 gets a line at server time 15:30 and none at 16:00.
    /// </summary>
    private static string? PlanLine(DashboardSnapshot snapshot, ChoreOccurrence chore)
    {
        var plan = snapshot.ReminderPlan;
        if (plan is null || !chore.IsOutstanding || chore.DueAt <= snapshot.ServerTime)
        {
            return null;
        }
        return GatesCopy.Plan.Line(plan.StartFor(chore.Id));
    }
}
