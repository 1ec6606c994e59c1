/*
 * Shows a full-screen gate over the whole virtual desktop that explains why apps or the device are
 * held, and offers the child actions such as snoozing, checking off a chore, switching to an
 * allowed app, messaging a parent or reporting a problem. The host passes each LocalResponse to
 * Update, which stores it and re-renders the panels from its snapshot and decision through a chain
 * of Render methods. Many actions send a command over the GatesPipeClient and show the reply or
 * error in MessageText. When a chore gate has no nameable chore yet, Headline runs a one-second
 * timer that re-applies the stored response until a chore is named or a sync shows none can be.
 * The _reporting flag marks a dialog, report or app switch in progress, which blocks a second one
 * and stops the gate taking focus back. Closing is refused until AllowClose is set, as
 * PrepareToQuit does.
 */
using Gates.Core;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System;
using System.Linq;
using System.Text.Json;
using Controls = System.Windows.Controls;

namespace Gates.Desktop;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Win32 SetWindowPos; KeepOnTop uses it to raise the already-shown window into the topmost
    /// band without moving, resizing or activating it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint insertAfter,
        int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Carries every command this window sends; each SendAsync returns a LocalResponse whose Ok and
    /// Error the callers check.
    /// </summary>
    private readonly GatesPipeClient _pipe;
    /// <summary>
    /// Supplied by the host; Testing_Click calls it with true and shows any exception message.
    /// </summary>
    private readonly Func<bool, Task> _setTestingDisabled;
    private void UiTestSettings_Click(object sender, RoutedEventArgs e) => UiTestWindow.Open(this);
    /// <summary>
    /// Read by the Deactivated handler so that the gate does not snatch focus back during a report,
    /// dialog or app switch.
    /// </summary>
    public bool IsReporting => _reporting;
    /// <summary>
    /// Enabled while the window is visible and disabled while it is hidden, through
    /// IsVisibleChanged; disposed in OnClosed.
    /// </summary>
    private readonly GateKeyboardHook _keyboard = new();
    /// <summary>
    /// Re-runs Update with the stored response once a second while a chore gate waits for its chore
    /// to be named; Headline starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _checkTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Last response shown or fetched; the timer, snooze, stuck dialog and chore checks all read
    /// it.
    /// </summary>
    private LocalResponse? _response;
    /// <summary>
    /// Chore named on the gate; null when the gate is not for chores, there is no snapshot, or
    /// ChoreGate.Nameable found none.
    /// </summary>
    private ChoreOccurrence? _chore;
    /// <summary>
    /// True while CheckChoreAsync awaits the pipe; it blocks a second check, stops timer re-renders
    /// and holds back rebuilding the chore lists.
    /// </summary>
    private bool _checkingChore;
    /// <summary>
    /// Key of window id, reason, scope and chore id from the last Update; when it changes
    /// MessageText is cleared so a message about an earlier gate does not linger.
    /// </summary>
    private string? _actionScope;
    /// <summary>
    /// The Closing handler cancels every close while this is false.
    /// </summary>
    public bool AllowClose { get; set; }
    /// <summary>
    /// SetWindowPos flags that keep the current size and position and leave activation unchanged.
    /// </summary>
    private const uint NoSize = 0x0001;
    private const uint NoMove = 0x0002;
    private const uint NoActivate = 0x0010;
    /// <summary>
    /// Set while a dialog, report or app switch runs; the guarded handlers return early when it is
    /// already set.
    /// </summary>
    private bool _reporting;
    /// <summary>
    /// True when the decision's scope is "device"; only then does deactivation pull the gate back
    /// to the front.
    /// </summary>
    private bool _deviceGate;
    /// <summary>
    /// JSON of the inputs behind the chore and done-today lists; the rows are rebuilt only when it
    /// differs.
    /// </summary>
    private string? _choresKey;
    /// <summary>
    /// Headline mode picked by Headline during the current Update.
    /// </summary>
    private ChoreHeadline _headline;
    /// <summary>
    /// When the chore gate first showed without a named chore; cleared as soon as a chore is named
    /// or the gate is no longer for chores.
    /// </summary>
    private DateTimeOffset? _uncheckedSince;
    /// <summary>
    /// LastSyncedAt at that moment; a later sync stamp means a sync finished and still named no
    /// chore.
    /// </summary>
    private DateTimeOffset? _uncheckedSync;
    /// <summary>
    /// Time of the last refresh request, used to space repeats by AskAgainAfter.
    /// </summary>
    private DateTimeOffset _lastStatusAsk;
    /// <summary>
    /// How long after a check-off the title and eyebrow are left as they were.
    /// </summary>
    private static readonly TimeSpan AfterTickHold = TimeSpan.FromSeconds(2);
    /// <summary>
    /// How long to wait with no new sync before showing the cannot-check headline.
    /// </summary>
    private static readonly TimeSpan CannotCheckAfter = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Minimum gap between refresh requests while waiting for a chore.
    /// </summary>
    private static readonly TimeSpan AskAgainAfter = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Id, time and sync stamp of the last chore checked off here; its done-today row is
    /// highlighted, and AfterTick can apply, only while LastSyncedAt still equals _tickedSync.
    /// </summary>
    private string? _tickedId;
    private DateTimeOffset? _tickedAt;
    private DateTimeOffset? _tickedSync;
    /// <summary>
    /// App that was held when the gate came up; passed back into re-renders and sent with a safety
    /// release.
    /// </summary>
    private ForegroundApp? _heldApp;
    /// <summary>
    /// Allowed open windows offered in the picker, keyed by window id; CloseAppPicker resets it to
    /// empty.
    /// </summary>
    private IReadOnlyDictionary<int, AppWindowChoice> _appWindows = new Dictionary<int, AppWindowChoice>();
    public event EventHandler? ForegroundActivated;
    public event EventHandler<string>? ChoreChecked;
    public event EventHandler? QuitRequested;
    public event EventHandler? OpenTempoRequested;
    public event EventHandler<NotifyParentFrom>? NotifyParentRequested;

    /// <summary>
    /// Also wired to the "more" link under the done-today list.
    /// </summary>
    private void OpenTempo_Click(object sender, RoutedEventArgs e) =>
        OpenTempoRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Fills the captions from GatesCopy and Vocabulary, then wires the handlers that keep the gate
    /// in place: closes are cancelled unless AllowClose is set, the keyboard hook follows
    /// visibility, the check timer re-applies the stored response, and a device-scope gate
    /// re-activates itself after losing focus.
    /// </summary>
    public OverlayWindow(GatesPipeClient pipe, Func<bool, Task> setTestingDisabled)
    {
        InitializeComponent();
        _pipe = pipe;
        _setTestingDisabled = setTestingDisabled;
        TestingMenuItem.Header = GatesCopy.PcControl;
        TestingMenuItem.ToolTip = GatesCopy.PcControlHint;
        System.Windows.Automation.AutomationProperties.SetName(TestingButton, GatesCopy.PcControl);
        AccessibilityText.Text = GatesCopy.Accessibility;
        WhyButton.Content = Vocabulary.T("copy.why");
        ExcuseButton.Content = GatesCopy.ExcuseButton;
        NoteButton.Content = GatesCopy.NoteButton;
        FeedbackButton.Content = GatesCopy.FeedbackButton;
        StuckButton.Content = GatesCopy.Stuck;
        SwitchButton.Content = ChoreSwitchButton.Content = GatesCopy.SwitchApp;
        OpenTempoButton.Content = ChoreOpenTempoButton.Content = GatesCopy.OpenTempo;
        NotifyParentButton.Content = GatesCopy.NotifyParent;
        InstallUpdateButton.Content = GatesCopy.UpdateNow;
        OpenNowLabel.Text = GatesCopy.OpenNow;
        ExampleLabel.Text = GatesCopy.ExamplePhotoKidTitle;
        // PrepareToQuit sets AllowClose before calling Close, so only that path gets past this
        // handler.
        Closing += (_, eventArgs) => { eventArgs.Cancel = !AllowClose; };
        _checkTimer.Tick += (_, _) =>
        {
            // The timer stops itself once there is nothing to re-render, the window is hidden, or
            // a chore check is in flight; Headline restarts it when needed.
            if (_response is { } response && IsVisible && !_checkingChore)
                Update(response, _heldApp);
            else
                _checkTimer.Stop();
        };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) _keyboard.Enable();
            else _keyboard.Disable();
        };
        // The check is queued on the dispatcher; it skips re-activation when any owned window is
        // open, so a dialog owned by the gate keeps focus.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (IsVisible && _deviceGate && !IsReporting && OwnedWindows.Count == 0) Activate();
        });
    }

    /// <summary>
    /// Stretches the window across the whole virtual screen, then on first show sizes and offsets
    /// GateContent to cover only the monitor under the mouse. For example, with a left monitor at
    /// -1920 and the mouse on the primary monitor at 0 at 100% scaling, the window's Left is -1920
    /// and the content margin is 0 - (-1920) = 1920. When already visible it only re-raises the
    /// window.
    /// </summary>
    public void ShowGate()
    {
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        if (!IsVisible)
        {
            // Creates the window handle before Show so PresentationSource.FromVisual can return a
            // source and its DPI transform.
            new WindowInteropHelper(this).EnsureHandle();

            var monitor = System.Windows.Forms.Screen
                .FromPoint(System.Windows.Forms.Control.MousePosition).Bounds;
            // TransformFromDevice turns device pixels into device-independent units, e.g. a
            // 2880-pixel-wide monitor at 150% scaling becomes 1920 wide; without a source the raw
            // pixel values are used.
            var dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice;
            var topLeft = dpi?.Transform(new Point(monitor.Left, monitor.Top))
                ?? new Point(monitor.Left, monitor.Top);
            var bottomRight = dpi?.Transform(new Point(monitor.Right, monitor.Bottom))
                ?? new Point(monitor.Right, monitor.Bottom);
            GateContent.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            GateContent.VerticalAlignment = VerticalAlignment.Top;
            GateContent.Width = bottomRight.X - topLeft.X;
            GateContent.Height = bottomRight.Y - topLeft.Y;
            GateContent.Margin = new Thickness(
                topLeft.X - Left, topLeft.Y - Top, 0, 0);

            Show();
            Activate();
            // Recorded only on first show, not on re-raises.
            DesktopUsage.Record("pc.gate.shown");
        }
        else KeepOnTop();
    }

    private void KeepOnTop()
    {
        // New nint(-1) is HWND_TOPMOST; nothing is done until the window has a handle.
        var window = new WindowInteropHelper(this).Handle;
        if (window != nint.Zero)
            SetWindowPos(window, new nint(-1), 0, 0, 0, 0, NoMove | NoSize | NoActivate);
    }

    /// <summary>
    /// Stores the response and held app, derives chores (reason Chores) and checklist (chores on
    /// the whole device), picks the named chore and headline, then sets text and visibility for
    /// each section. _chore must be set before Headline, which returns Named whenever a chore
    /// exists. RenderChoreActions sets Card.Width before the update panels copy it, and
    /// RenderNeedsUpdate runs last because it hides controls shown earlier in this method.
    /// </summary>
    public void Update(LocalResponse response, ForegroundApp? heldApp = null)
    {
        _response = response;
        _heldApp = heldApp;
        var snapshot = response.Snapshot;
        var decision = response.Decision;
        // With no decision the scope falls back to "other".
        var scope = decision?.Scope ?? "other";
        var window = snapshot?.Current.Window;
        var zone = window is null ? null : GatesCopy.ZoneName(window);
        var timeZone = snapshot?.Policy.TimeZoneIdentifier;
        var chores = decision?.Reason == GateReason.Chores;
        var checklist = chores && decision!.Scope == "device";
        _deviceGate = decision?.Scope == "device";
        // Asked of ChoreGate.Nameable with the current cluster and the checklist flag.
        _chore = !chores || snapshot is null
            ? null : ChoreGate.Nameable(snapshot, response.CurrentCluster, checklist);
        _headline = Headline(response, chores);
        // During AfterTick the eyebrow and title keep their previous text so the next chore has a
        // moment to arrive.
        var afterTick = _headline == ChoreHeadline.AfterTick;
        // E.g. "w1/Chores/device/c7"; missing parts leave empty segments, so the key still changes
        // when a chore appears.
        var actionScope = $"{window?.Id}/{decision?.Reason}/{scope}/{_chore?.Id}";
        if (_actionScope != actionScope)
        {
            MessageText.Text = "";
            _actionScope = actionScope;
        }
        // Date uses the "dddd d MMMM" pattern followed by the clock; blank when there is no
        // snapshot or time zone.
        HeaderTimeText.Text = snapshot is null || timeZone is null ? ""
            : PolicyTime.Format(snapshot.ServerTime, timeZone, "dddd d MMMM") + " · "
              + PolicyTime.Clock(snapshot.ServerTime, timeZone);

        // Chosen in order: no zone gives waiting-for-rules, then checking, cannot check, held for
        // chores, and otherwise closed.
        if (!afterTick)
            ZoneText.Text = zone is null ? GatesCopy.WaitingForRules
                : _headline == ChoreHeadline.Checking ? GatesCopy.CheckingEyebrow(zone)
                : _headline == ChoreHeadline.CannotCheck ? GatesCopy.CannotCheckEyebrow(zone)
                : chores ? GatesCopy.HeldEyebrow(zone)
                : GatesCopy.ClosedEyebrow(zone);

        // Only a chores gate whose named chore has a commitment shows this line; the empty string
        // collapses it.
        SaidWhenText.Text = chores ? _chore?.Commitment is { } commitment ? GatesCopy.SaidWhen(commitment) : "" : "";
        SaidWhenText.Visibility = SaidWhenText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        var excuse = chores && _chore is not null ? snapshot?.ExcuseRequestFor(_chore) : null;
        ExcuseStatusText.Text = GatesCopy.ExcuseStatus(excuse) ?? "";
        ExcuseStatusText.Visibility = ExcuseStatusText.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        // Offered only for an outstanding named chore while no excuse request for it is pending.
        ExcuseButton.Visibility = chores && _chore is { IsOutstanding: true }
            && excuse?.State != ExcuseRequestState.Pending
            ? Visibility.Visible : Visibility.Collapsed;
        // Shown on chore gates unless the policy is in DontBlock mode.
        NoteButton.Visibility = chores && snapshot?.Policy.DontBlock != true
            ? Visibility.Visible : Visibility.Collapsed;
        // opensAt is the clock text for the decision's OpensAt; closedUntil prefers the Opening
        // detail when it is in the OpensAt state and falls back to opensAt.
        var opensAt = decision?.OpensAt is { } opens && snapshot is not null && timeZone is not null
            ? GatesCopy.OpeningClock(opens, snapshot.ServerTime, timeZone) : null;
        var closedUntil = decision?.Opening is { State: UnlockState.OpensAt } opening && timeZone is not null
            ? GatesCopy.Opening(opening, timeZone) : opensAt;
        // Windows scope is tested before the reason, so it wins even for chores or website gates.
        if (!afterTick)
            TitleText.Text = decision?.Scope == "windows" ? GatesCopy.WindowsTimeUsedUp
                : decision?.Reason switch
                {
                    GateReason.Chores => _headline switch
                    {
                        ChoreHeadline.Checking => GatesCopy.CheckingTitle,
                        ChoreHeadline.CannotCheck => GatesCopy.CannotCheckTitle,
                        _ => GatesCopy.ChoreHoldTitle,
                    },
                    GateReason.Website => GatesCopy.WebsiteBlockedTitle,
                    GateReason.DeviceLocked => closedUntil is null
                        ? GatesCopy.ClosedWholeDeviceNoOpening
                        : GatesCopy.ClosedWholeDevice(closedUntil),
                    _ => closedUntil is null
                        ? Vocabulary.T("ladder.closedNoOpening",
                            ("closedPhrase", GatesCopy.ClosedPhrase(scope)))
                        : GatesCopy.Closed(scope, closedUntil),
                };
        TitleText.FontSize = chores ? 36 : 34;
        // Remaining time is clamped at zero: OpensAt 10:00 with server time 10:02 shows zero
        // rather than a negative span. Minutes from Opening are appended after a dot.
        OpensInText.Text = decision?.OpensAt is { } opensIn && snapshot is not null
            ? GatesCopy.OpensInShort(opensIn - snapshot.ServerTime < TimeSpan.Zero
                  ? TimeSpan.Zero : opensIn - snapshot.ServerTime)
              + (decision.Opening?.Minutes is { } minutes ? " · " + GatesCopy.ThenMinutes(minutes) : "")
            : "";
        OpensInText.Visibility = OpensInText.Text.Length == 0 || chores ? Visibility.Collapsed : Visibility.Visible;
        // The parent's lock-screen text is chosen per gate reason by the policy.
        var parentMessage = decision is not null ? snapshot?.Policy.LockScreenMessage(decision.Reason) ?? "" : "";
        ParentMessageText.Text = parentMessage.Length == 0 ? "" : GatesCopy.FromParent(parentMessage);
        // The safety-release notice goes first, with any parent message on the next line;
        // parentMessage is reassigned so the panel shows even when the policy has no message.
        if (response.SafetyReleaseEndedByParent)
        {
            ParentMessageText.Text = parentMessage.Length == 0
                ? GatesCopy.SafetyReleaseEndedByParent
                : GatesCopy.SafetyReleaseEndedByParent + "\n" + ParentMessageText.Text;
            parentMessage = ParentMessageText.Text;
        }
        ParentMessage.Visibility = parentMessage.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        RenderBody(snapshot, decision, scope, chores, checklist);
        RenderChoreActions(snapshot, chores, checklist);
        RenderOpenNow(snapshot, window, opensAt, chores);
        RenderWhy(snapshot, decision, scope, zone, timeZone);
        RenderRequest(snapshot, decision, chores);
        RenderFooter(response);
        // A device checklist hides both switch buttons and stretches ChoreOpenTempoButton over
        // three columns from column 0 instead of one column at 2; an open app picker is closed.
        ChoreActions.Visibility = chores ? Visibility.Visible : Visibility.Collapsed;
        EverydayActions.Visibility = chores ? Visibility.Collapsed : Visibility.Visible;
        SwitchButton.Visibility = checklist ? Visibility.Collapsed : Visibility.Visible;
        ChoreSwitchButton.Visibility = checklist ? Visibility.Collapsed : Visibility.Visible;
        Controls.Grid.SetColumn(ChoreOpenTempoButton, checklist ? 0 : 2);
        Controls.Grid.SetColumnSpan(ChoreOpenTempoButton, checklist ? 3 : 1);
        if (checklist) CloseAppPicker();
        // Label shows snoozes remaining, 0 without a snapshot; the button only appears on
        // non-chore gates that allow snoozing.
        var snoozes = snapshot?.Current.SnoozesRemaining ?? 0;
        ActionButton.Content = GatesCopy.SnoozeButton(snoozes);
        ActionButton.Visibility = !chores && decision?.CanSnooze == true
            ? Visibility.Visible : Visibility.Collapsed;
        var existingRequest = snapshot?.CurrentRequest();
        // A request counts as already sent only while pending and before its ExpiresAt on the
        // server clock.
        var requestAlreadySent = existingRequest is { State: AccessRequestState.Pending }
            && snapshot is not null && snapshot.ServerTime < existingRequest.ExpiresAt;
        // Hidden on chore gates, website blocks and already-sent requests, and in DontBlock mode
        // unless the whole device is locked.
        NotifyParentButton.Visibility = chores || (snapshot?.Policy.DontBlock == true
            && decision?.Reason != GateReason.DeviceLocked) || requestAlreadySent
            || decision?.Reason == GateReason.Website
            ? Visibility.Collapsed : Visibility.Visible;
        HelperText.Text = chores ? "" : SnoozeHelper(snapshot, decision, zone);
        HelperText.Visibility = HelperText.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        // Same DontBlock rule as the notify button: hidden unless the device is locked.
        StuckButton.Visibility = snapshot?.Policy.DontBlock == true && decision?.Reason != GateReason.DeviceLocked
            ? Visibility.Collapsed : Visibility.Visible;
        UpdatePanel.Visibility = response.Update is null ? Visibility.Collapsed : Visibility.Visible;
        // Card.Width was set by RenderChoreActions earlier in this call.
        UpdatePanel.Width = Card.Width;
        if (response.Update is { } notice)
        {
            UpdateText.Text = GatesCopy.UpdateBanner(notice, DateTimeOffset.UtcNow);
            // The install button only appears once the update is ready for install.
            InstallUpdateButton.Visibility = notice.Phase == WindowsUpdatePhase.ReadyForInstall
                ? Visibility.Visible : Visibility.Collapsed;
        }
        RenderNeedsUpdate(response, chores, checklist);
    }

    /// <summary>
    /// When NeedsUpdate is set and a ClientUpdate is given, shows the needed-update panel and hides
    /// the everyday and chore actions, leaving ChoreSwitchButton to span all three columns. The
    /// update button stays enabled unless a Windows update is downloading. Everything hidden here
    /// overrides visibilities set earlier in Update.
    /// </summary>
    private void RenderNeedsUpdate(LocalResponse response, bool chores, bool checklist)
    {
        var needed = response.NeedsUpdate ? response.ClientUpdate : null;
        var normal = needed is null ? Visibility.Visible : Visibility.Collapsed;
        NeededPanel.Visibility = needed is null ? Visibility.Collapsed : Visibility.Visible;
        NeededPanel.Width = Card.Width;
        OpenTempoButton.Visibility = ChoreOpenTempoButton.Visibility = WhyButton.Visibility =
            FeedbackButton.Visibility = TestingButton.Visibility = normal;
        Controls.Grid.SetColumnSpan(ChoreSwitchButton, needed is null ? 1 : 3);
        if (needed is null) return;

        NeededTitleText.Text = GatesCopy.NeededLockTitle;
        NeededBodyText.Text = GatesCopy.NeededLockBody(
            needed, response.Update, DateTimeOffset.UtcNow);
        NeededUpdateButton.Content = GatesCopy.UpdateNow;
        NeededUpdateButton.IsEnabled = response.Update is null
            || response.Update.Phase != WindowsUpdatePhase.Downloading;

        UpdatePanel.Visibility = Visibility.Collapsed;
        ActionButton.Visibility = NotifyParentButton.Visibility = HelperText.Visibility =
            ChoreDoneButton.Visibility = PhotoWhereText.Visibility = ChoreList.Visibility =
            ExcuseButton.Visibility = NoteButton.Visibility = WhyPanel.Visibility =
            StuckButton.Visibility = Visibility.Collapsed;
        // On a device checklist the whole chore action row is hidden too.
        if (chores && checklist) ChoreActions.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the line under the snooze button: empty without a window, in DontBlock mode or for
    /// website blocks; the general explanation when snoozing is allowed; "not here" when the window
    /// forbids snoozing and SnoozeRules finds no opportunity; the spent message when none remain;
    /// otherwise empty.
    /// </summary>
    private static string SnoozeHelper(DashboardSnapshot? snapshot, GateDecision? decision, string? zone)
    {
        var window = snapshot?.Current.Window;
        // A non-null window implies a snapshot, which the rest of the method relies on.
        if (window is null || snapshot!.Policy.DontBlock
            || decision?.Reason == GateReason.Website) return "";
        if (decision?.CanSnooze == true) return Vocabulary.T("snooze.explain");
        return !window.SnoozeAllowed
               && SnoozeRules.Opportunity(
                   snapshot.Current, decision?.Scope ?? "other", snapshot.ServerTime, snapshot.Policy) is null
            ? GatesCopy.SnoozeNotHere(zone ?? GatesCopy.ZoneName(window))
            : snapshot.Current.SnoozesRemaining == 0 ? Vocabulary.T("snooze.explainSpent") : "";
    }

    /// <summary>
    /// Picks the body text for one of four cases: device checklist, website block, other chore
    /// gates, and every other gate.
    /// </summary>
    private void RenderBody(DashboardSnapshot? snapshot, GateDecision? decision, string? cluster,
        bool chores, bool checklist)
    {
        OverdueText.Visibility = Visibility.Collapsed;
        BodyText.FontSize = chores ? 18 : 16;
        if (checklist)
        {
            // Counts overdue chores holding any group; without a snapshot it falls back to 1. The
            // count minus one goes to the copy, so three such chores pass 2.
            var count = snapshot?.OverdueChores(snapshot.ServerTime).Count(item => item.Holds.Count > 0) ?? 1;
            BodyText.Text = GatesCopy.ChecklistHoldBody(_chore?.Title ?? GatesCopy.ATask, count - 1);
            ShowOverdue(snapshot);
            OpenAreText.Visibility = Visibility.Collapsed;
        }
        else if (decision?.Reason == GateReason.Website)
        {
            BodyText.Text = GatesCopy.WebsiteBlockedBody;
            OpenAreText.Visibility = Visibility.Collapsed;
        }
        else if (chores)
        {
            // Falls back to Groups.OpensAllWhenOpen when the response names no cluster.
            var current = _response?.CurrentCluster ?? Groups.OpensAllWhenOpen;
            if (_chore is { } chore)
            {
                // Counts overdue chores whose holds include the current cluster, ignoring case;
                // one less than that count is passed on.
                var holds = snapshot?.OverdueChores(snapshot.ServerTime)
                    .Count(item => item.Holds.Contains(current, StringComparer.OrdinalIgnoreCase)) ?? 1;
                BodyText.Text = GatesCopy.ChoreHoldBody(chore.Title, holds - 1, current);
            }
            else if (_headline == ChoreHeadline.CannotCheck)
                BodyText.Text = GatesCopy.CannotCheckBody;
            else if (_headline == ChoreHeadline.Checking)
                BodyText.Text = GatesCopy.CheckingBody;
            ShowOverdue(snapshot);
            // Lists what stays open; with no snapshot only "essentials" is named.
            OpenAreText.Text = snapshot is null
                ? GatesCopy.OpenGroups(["essentials"])
                : GatesCopy.OpenGroups(StatusBands.OpenForUse(snapshot));
            OpenAreText.Visibility = Visibility.Visible;
        }
        else
        {
            OpenAreText.Visibility = Visibility.Collapsed;
            // Always-open groups are dropped, and "essentials" is put in front when anything else
            // is open; with nothing else open the locked text is used.
            var openNow = snapshot is null ? [] : StatusBands.OpenForUse(snapshot)
                .Where(group => !AppGroups.IsAlwaysOpen(group))
                .ToArray();
            var openText = openNow.Length == 0
                ? Vocabulary.T("copy.whatIsOpenLocked")
                : GatesCopy.OpenGroups(openNow.Prepend("essentials"));
            // Windows scope and group-budget gates get a leading sentence before the open list.
            BodyText.Text = decision?.Scope == "windows"
                ? GatesCopy.WindowsTimeUsedUp + " " + openText
                : decision?.Reason == GateReason.GroupBudget
                    ? GatesCopy.SpentToday(cluster) + ". " + openText
                    : openText;
        }
    }

    /// <summary>
    /// Decides the chore headline and drives the waiting loop. Not a chore gate, or a named chore,
    /// gives Named and resets the wait. Otherwise the first call records the start time and sync
    /// stamp and asks for a refresh; later calls ask again every 10 seconds. A newer sync that
    /// still names no chore, or 30 seconds with no new sync, gives CannotCheck and stops the timer.
    /// E.g. first shown at 12:00:00 with no sync: asks at :00, :10, :20 and gives up at :30.
    /// </summary>
    private ChoreHeadline Headline(LocalResponse response, bool chores)
    {
        // Clearing the start time lets the next unnamed chore gate begin a fresh wait.
        if (!chores || _chore is not null)
        {
            _uncheckedSince = null;
            _checkTimer.Stop();
            return ChoreHeadline.Named;
        }
        if (_uncheckedSince is { } since && response.LastSyncedAt is { } synced
            && (_uncheckedSync is null || synced > _uncheckedSync))
        {
            _checkTimer.Stop();
            return ChoreHeadline.CannotCheck;
        }
        var now = DateTimeOffset.UtcNow;
        if (_uncheckedSince is null)
        {
            _uncheckedSince = now;
            _uncheckedSync = response.LastSyncedAt;
            AskForStatus(now);
        }
        else if (now - _uncheckedSince is { } waited && waited >= CannotCheckAfter
                 && response.LastSyncedAt == _uncheckedSync)
        {
            _checkTimer.Stop();
            return ChoreHeadline.CannotCheck;
        }
        else if (now - _lastStatusAsk >= AskAgainAfter) AskForStatus(now);
        // Keeps Update running every second so the timing checks above are re-evaluated.
        _checkTimer.Start();
        // Names real for a breath after a tick, so the next chore has time to arrive.
        if (_tickedAt is { } tickedAt
            && now - tickedAt < AfterTickHold
            && response.LastSyncedAt == _tickedSync)
            return ChoreHeadline.AfterTick;
        return ChoreHeadline.Checking;
    }

    /// <summary>
    /// Fire-and-forget refresh; the ask time is stamped before awaiting so repeats stay spaced even
    /// when it fails. Errors are swallowed and the reply is discarded, so the gate only changes
    /// when a later Update brings a new response.
    /// </summary>
    private async void AskForStatus(DateTimeOffset now)
    {
        _lastStatusAsk = now;
        try { await RefreshStatusAsync(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Does nothing without a named chore or snapshot, leaving the line collapsed as RenderBody
    /// left it.
    /// </summary>
    private void ShowOverdue(DashboardSnapshot? snapshot)
    {
        if (_chore is not { } chore || snapshot is null) return;
        OverdueText.Text = GatesCopy.ChoreWhen(chore, snapshot.ServerTime, snapshot.Policy.TimeZoneIdentifier);
        OverdueText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows the Done button only for a named chore that needs no photo; photo chores show where
    /// the photo is taken instead. Builds the "also due" list of other overdue chores that hold
    /// something, and the done-today list capped by ChoreGate.DoneTodayCap. Rows are rebuilt only
    /// when the JSON key of their inputs changes and no check is in flight, so the once-a-second
    /// timer re-renders keep the existing row controls.
    /// </summary>
    private void RenderChoreActions(DashboardSnapshot? snapshot, bool chores, bool checklist)
    {
        var chore = chores ? _chore : null;
        ChoreDoneButton.Visibility = chore is { NeedsPhoto: false }
            ? Visibility.Visible : Visibility.Collapsed;
        if (chore is { NeedsPhoto: false })
        {
            ChoreDoneButton.Content = DashboardRows.IconText("CheckIcon",
                GatesCopy.ChoreDoneButton, "DarkPaper", 18, 16);
            System.Windows.Automation.AutomationProperties.SetName(
                ChoreDoneButton, GatesCopy.ChoreCheckButton + ": " + chore.Title);
            // Stays disabled while CheckChoreAsync awaits the pipe.
            ChoreDoneButton.IsEnabled = !_checkingChore;
        }
        PhotoWhereText.Text = chore is { NeedsPhoto: true }
            ? GatesCopy.NoCamera(snapshot?.PhotoDeviceName) : "";
        PhotoWhereText.Visibility = PhotoWhereText.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;

        var others = chores && snapshot is not null
            ? snapshot.OverdueChores(snapshot.ServerTime)
                .Where(item => item.Id != chore?.Id && item.Holds.Count > 0).ToArray()
            : [];
        var doneToday = chores && snapshot is not null
            ? ChoreGate.DoneToday(snapshot.Chores)
            : Array.Empty<ChoreOccurrence>();
        // The cap depends on how many chores are due, the named one included.
        var doneCap = ChoreGate.DoneTodayCap(others.Length + (chore is null ? 0 : 1));
        // The ticked highlight lasts only until the next sync changes LastSyncedAt.
        var ticked = _tickedId is { } id && _response?.LastSyncedAt == _tickedSync
            ? id : null;
        var key = JsonSerializer.Serialize(new
        {
            others, done = doneToday, doneCap, ticked,
            chores = chore is not null, zone = snapshot?.Policy.TimeZoneIdentifier,
            device = snapshot?.PhotoDeviceName,
        });
        // During a check the stale rows stay; CheckChoreAsync's final Update rebuilds them once
        // the flag clears.
        if (!_checkingChore && key != _choresKey)
        {
            _choresKey = key;
            ChoreList.Children.Clear();
            DoneTodayList.Children.Clear();
            if (snapshot is { } theirs)
            {
                var zone = theirs.Policy.TimeZoneIdentifier;
                // The "also due" heading only appears when a named chore sits above the list.
                if (others.Length > 0 && chore is not null)
                    ChoreList.Children.Add(Heading(GatesCopy.AlsoDue));
                foreach (var item in others)
                    ChoreList.Children.Add(ChoreRows.Row(item, zone, theirs.PhotoDeviceName,
                        ChoreRowTheme.Gate, CheckChoreAsync,
                        item.HasExamplePhoto ? ShowExampleAsync : null));
                if (doneToday.Count > 0)
                    DoneTodayList.Children.Add(Heading(GatesCopy.DoneToday));
                foreach (var item in doneToday.Take(doneCap))
                {
                    var row = ChoreRows.Row(item, zone, theirs.PhotoDeviceName, ChoreRowTheme.Gate,
                        CheckChoreAsync, null);
                    // The ticked row is wrapped in a soft teal box; the negative side margins
                    // offset its padding so the row text stays aligned with the others.
                    DoneTodayList.Children.Add(item.Id == ticked
                        ? new Border
                        {
                            Background = Brush("DarkTealSoft"),
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(8, 8, 8, 0),
                            Margin = new Thickness(-8, 0, -8, 4),
                            Child = row,
                        }
                        : row);
                }
                // Overflow becomes a link that raises OpenTempoRequested; e.g. 7 done with a cap
                // of 5 shows MoreChores(2).
                if (doneToday.Count > doneCap)
                {
                    var more = new Button
                    {
                        Content = GatesCopy.MoreChores(doneToday.Count - doneCap),
                        Style = (Style)Application.Current.Resources["GateLinkButton"],
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    };
                    more.Click += OpenTempo_Click;
                    DoneTodayList.Children.Add(more);
                }
            }
        }
        // Set outside the rebuild block so visibility still tracks the counts when the rows are
        // kept.
        ChoreList.Visibility = others.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        DoneTodayList.Visibility = doneToday.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;

        var showExample = chore is { HasExamplePhoto: true, NeedsPhoto: false };
        ExamplePanel.Visibility = showExample ? Visibility.Visible : Visibility.Collapsed;
        // The example column shrinks to zero width when there is no example to show.
        ExampleColumn.Width = showExample ? GridLength.Auto : new GridLength(0);
        ExampleCaption.Text = chore is null ? "" : GatesCopy.ExamplePhotoPlaceholder(chore.Title);
        // Chore gates use a wider card; the update panels copy this width later in Update.
        Card.Width = chores ? 820 : 720;
        Card.Padding = chores ? new Thickness(44, 40, 44, 40) : new Thickness(44, 36, 44, 36);
    }

    /// <summary>
    /// Draws chips for groups open now and for groups the window shuts, skipping always-shut,
    /// always-open, retired and already-open groups, ordered by StatusBands.Order. The panel is
    /// hidden on chore gates or without a window or snapshot, and whenever no chip was added.
    /// </summary>
    private void RenderOpenNow(DashboardSnapshot? snapshot, ScheduleWindow? window, string? opensAt, bool chores)
    {
        OpenNowChips.Children.Clear();
        ShutChips.Children.Clear();
        if (window is null || chores || snapshot is null)
        {
            OpenNowPanel.Visibility = Visibility.Collapsed;
            return;
        }
        var open = StatusBands.OpenForUse(snapshot);
        foreach (var group in open) OpenNowChips.Children.Add(Chip(GatesCopy.GroupName(group), open: true));
        foreach (var group in window.Postures.Keys
            .Where(group => !AppGroups.IsAlwaysShut(group) && !AppGroups.IsAlwaysOpen(group)
                            && !Groups.IsRetired(group)
                            && !open.Contains(group, StringComparer.OrdinalIgnoreCase))
            .OrderBy(StatusBands.Order))
        {
            ShutChips.Children.Add(Chip(GatesCopy.GroupName(group), open: false));
        }
        // Shut label names the opening clock when known, otherwise a plain closed label.
        ShutUntilLabel.Text = opensAt is null
            ? Vocabulary.T("copy.closedChip")
            : GatesCopy.ClosedUntil(opensAt);
        ShutRow.Visibility = ShutChips.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        OpenNowPanel.Visibility = OpenNowChips.Children.Count + ShutChips.Children.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 10),
        Foreground = Brush("DarkMuted"),
    };

    /// <summary>
    /// Open chips are filled teal with no border; shut chips are transparent with a one-pixel
    /// outline.
    /// </summary>
    private static Border Chip(string text, bool open) => new()
    {
        Background = open ? Brush("DarkTealSoft") : System.Windows.Media.Brushes.Transparent,
        BorderThickness = new Thickness(open ? 0 : 1),
        BorderBrush = Brush("DarkRule"),
        CornerRadius = new CornerRadius(13),
        Margin = new Thickness(0, 0, 8, 8),
        Height = 26,
        Padding = new Thickness(10, 0, 10, 0),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = Brush(open ? "DarkTeal" : "DarkMuted"),
        },
    };

    /// <summary>
    /// Looks up a brush from the application resources by key.
    /// </summary>
    private static Brush Brush(string key) =>
        (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Sets the text of the why panel. It is empty without a window or time zone. A chore gate with
    /// a named chore explains the chore, giving either how long it is overdue (chores from last
    /// night) or its due clock. An always-shut cluster gets a fixed sentence. Otherwise the
    /// cluster's posture in the window is described, treating a missing entry as shut, with the
    /// opening clock when the decision has one.
    /// </summary>
    private void RenderWhy(DashboardSnapshot? snapshot, GateDecision? decision,
        string? cluster, string? zone, string? timeZone)
    {
        var window = snapshot?.Current.Window;
        if (window is null || timeZone is null)
        {
            WhyText.Text = "";
            return;
        }
        if (decision?.Reason == GateReason.Chores && _chore is { } chore)
        {
            WhyText.Text = GatesCopy.GateChoreWhy(
                zone ?? "", chore.Title,
                chore is { FromLastNight: true }
                    ? GatesCopy.OverdueSince(chore.OverdueSince ?? chore.DueAt,
                        snapshot.ServerTime, timeZone) : null,
                chore is { FromLastNight: false }
                    ? PolicyTime.Clock(chore.DueAt, timeZone) : null,
                chore.Holds);
            return;
        }
        if (AppGroups.IsAlwaysShut(cluster))
        {
            WhyText.Text = cluster == "windows"
                ? GatesCopy.WindowsTimeUsedUp
                : (zone ?? "") + " · " + GatesCopy.ClosedPhrase(cluster!) + ".";
            return;
        }
        var posture = GatesCopy.Posture(
            window.Postures.TryGetValue(cluster!, out var value) ? value : Posture.Shut);
        WhyText.Text = GatesCopy.GatePosture(
            zone ?? "", cluster!, posture,
            decision?.OpensAt is { } opensAt
                ? GatesCopy.OpeningClock(opensAt, snapshot!.ServerTime, timeZone) : null);
    }

    /// <summary>
    /// Shows the state of the current access request, blank on chore gates. A pending, unexpired
    /// request gets the "sent" prefix and its status without snooze details; other states pass
    /// whether snoozing is allowed and, when the window forbids snoozing, its zone name. Approved
    /// and declined are bold; teal is used only when approved and snoozing is now allowed, amber
    /// otherwise.
    /// </summary>
    private void RenderRequest(DashboardSnapshot? snapshot, GateDecision? decision, bool chores)
    {
        var request = snapshot?.CurrentRequest();
        string? zone = null;
        var window = snapshot?.Current.Window;
        if (window is not null && !window.SnoozeAllowed) zone = GatesCopy.ZoneName(window);
        var waiting = request is { State: AccessRequestState.Pending }
            && snapshot is not null
            && snapshot.ServerTime < request.ExpiresAt;
        RequestText.Text = chores || request is null || snapshot is null ? ""
            : waiting ? GatesCopy.RequestSent + " "
                        + GatesCopy.RequestStatus(request, snapshot.ServerTime,
                            false, null)
                : GatesCopy.RequestStatus(request, snapshot.ServerTime,
                    decision?.CanSnooze ?? false, zone);
        RequestText.FontWeight = request?.State is AccessRequestState.Approved
            or AccessRequestState.Declined
            ? FontWeights.Bold : FontWeights.Normal;
        RequestText.Foreground = (Brush)Application.Current.Resources[
            request?.State == AccessRequestState.Approved && decision?.CanSnooze == true
                ? "DarkTeal" : "DarkAmber"];
    }

    /// <summary>
    /// Footer status line; the icon shows only when the text equals ProtectionOn exactly, and the
    /// panel hides when the text is empty.
    /// </summary>
    private void RenderFooter(LocalResponse response)
    {
        FreshnessText.Text = GatesCopy.StatusLine(response.LastSyncedAt, DateTimeOffset.UtcNow,
            response.ProtectionMode, response.Snapshot?.Policy.DontBlock ?? false,
            response.FailedOpenReason, null, null);
        StatusIcon.Visibility = FreshnessText.Text == GatesCopy.ProtectionOn
            ? Visibility.Visible : Visibility.Collapsed;
        StatusPanel.Visibility = FreshnessText.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Why_Click(object sender, RoutedEventArgs e)
    {
        WhyPanel.Visibility = WhyPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Sends checkChore for one chore; on success records the tick, stores the reply, re-renders if
    /// a gate reason remains and raises ChoreChecked. The Update inside the try runs while
    /// _checkingChore is still set, so the chore lists are only rebuilt by the Update in finally. A
    /// second call while one is in flight returns at once.
    /// </summary>
    private async Task CheckChoreAsync(string choreId, Controls.Button button)
    {
        if (_checkingChore) return;
        _checkingChore = true;
        MessageText.Text = GatesCopy.SavingTask;
        button.IsEnabled = false;
        try
        {
            var response = await _pipe.SendAsync(new { command = "checkChore", choreId });
            if (!response.Ok)
            {
                MessageText.Text = response.Error ?? GatesCopy.ChoreOffline;
            }
            else
            {
                MessageText.Text = GatesCopy.TaskCheckedOff;
                _tickedId = choreId;
                _tickedAt = DateTimeOffset.UtcNow;
                _tickedSync = response.LastSyncedAt;
                _response = response;
                // No redraw when the reply carries no gate reason.
                if (response.Decision is { Reason: not GateReason.None })
                    Update(response, _heldApp);
                ChoreChecked?.Invoke(this, choreId);
            }
        }
        catch (Exception exception) { MessageText.Text = exception.Message; }
        finally
        {
            _checkingChore = false;
            button.IsEnabled = true;
            // The chore the timer held back can arrive only once this call is finished.
            if (_response is { } latest && latest.Decision is { Reason: not GateReason.None }
                && IsVisible)
                Update(latest, _heldApp);
        }
    }

    /// <summary>
    /// Both update buttons are disabled while the install command runs and re-enabled afterwards.
    /// </summary>
    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        InstallUpdateButton.IsEnabled = NeededUpdateButton.IsEnabled = false;
        try
        {
            var response = await _pipe.SendAsync(new { command = "installUpdate" });
            if (!response.Ok) MessageText.Text = response.Error;
        }
        catch (Exception exception) { MessageText.Text = exception.Message; }
        finally { InstallUpdateButton.IsEnabled = NeededUpdateButton.IsEnabled = true; }
    }

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        // Uses the stored decision, so the button does nothing when the last response no longer
        // allows snoozing.
        if (_response?.Decision?.CanSnooze != true) return;
        ActionButton.IsEnabled = false;
        MessageText.Text = "Sending…";
        try
        {
            var response = await _pipe.SendAsync(new { command = "snooze" });
            MessageText.Text = response.Ok ? GatesCopy.Snoozed : response.Error;
        }
        catch (Exception exception) { MessageText.Text = exception.Message; }
        finally { ActionButton.IsEnabled = true; }
    }

    /// <summary>
    /// The origin value tells the host which button asked.
    /// </summary>
    private void NotifyParent_Click(object sender, RoutedEventArgs e) =>
        NotifyParentRequested?.Invoke(this, NotifyParentFrom.Gate);

    private void Note_Click(object sender, RoutedEventArgs e) =>
        NotifyParentRequested?.Invoke(this, NotifyParentFrom.ChoreGate);

    /// <summary>
    /// Called by the host after a parent message goes out; time asks clear the message line, other
    /// notes show NoteSent, and nothing changes while hidden.
    /// </summary>
    public void NotifySent(bool timeAsk)
    {
        if (IsVisible)
            MessageText.Text = timeAsk ? "" : GatesCopy.NoteSent;
    }

    private async void ChoreDone_Click(object sender, RoutedEventArgs e)
    {
        if (_chore is { } chore) await CheckChoreAsync(chore.Id, ChoreDoneButton);
    }

    private async void Example_Click(object sender, RoutedEventArgs e)
    {
        if (_chore is { } chore) await ShowExampleAsync(chore.Id);
    }

    /// <summary>
    /// Opens the button's context menu on a normal click, anchored to the button.
    /// </summary>
    private void TestingMenu_Click(object sender, RoutedEventArgs e)
    {
        if (TestingButton.ContextMenu is not { } menu) return;
        menu.PlacementTarget = TestingButton;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Lists open windows, asks the pipe which are allowed, keeps the allowed ones keyed by window
    /// id and opens the picker with the first selected. Either switch button can call it, so the
    /// sender is the one disabled. A failed reply is thrown so it lands in the same catch.
    /// </summary>
    private async void Switch_Click(object sender, RoutedEventArgs e)
    {
        var switchButton = sender as Controls.Button ?? SwitchButton;
        switchButton.IsEnabled = false;
        try
        {
            var windows = AppWindowSwitcher.OpenWindows();
            if (windows.Count == 0)
            {
                MessageText.Text = GatesCopy.NoOtherOpenApps;
                return;
            }
            var response = await FindAllowedAppsAsync(windows);
            if (!response.Ok)
                throw new InvalidOperationException(
                    response.Error ?? GatesCopy.CannotCheckOpenApps);
            var allowed = response.AllowedApps?.Select(app => app.Id).ToHashSet()
                          ?? [];
            _appWindows = windows.Where(window => allowed.Contains(window.Id))
                .ToDictionary(window => window.Id);
            if (_appWindows.Count == 0)
            {
                MessageText.Text = GatesCopy.NoAllowedApps;
                CloseAppPicker();
                return;
            }
            AllowedAppList.ItemsSource = _appWindows.Values;
            AllowedAppList.SelectedIndex = 0;
            AppPicker.Visibility = Visibility.Visible;
            MessageText.Text = "";
        }
        catch (Exception exception) { MessageText.Text = exception.Message; }
        finally { switchButton.IsEnabled = true; }
    }

    /// <summary>
    /// Refreshes the chosen window, re-checks that it is still allowed, then hides the gate and
    /// brings the app forward. _reporting is set first so the Deactivated handler does not pull the
    /// gate back. If activation fails the gate reappears with a message; if another process ends up
    /// in front, the thrown error also brings the gate back.
    /// </summary>
    private async void OpenAllowed_Click(object sender, RoutedEventArgs e)
    {
        if (AllowedAppList.SelectedItem is not AppWindowChoice chosen) return;
        OpenAllowedButton.IsEnabled = false;
        try
        {
            var currentChoice = AppWindowSwitcher.Refresh(chosen)
                                ?? throw new InvalidOperationException(GatesCopy.AppNoLongerOpen);
            // The parent may have changed the policy since this list was drawn.
            var recheck = await FindAllowedAppsAsync([currentChoice]);
            if (!recheck.Ok || recheck.AllowedApps?.Any(app => app.Id
                    == currentChoice.Id) != true)
            {
                MessageText.Text = recheck.Error ?? GatesCopy.AppNoLongerAllowed;
                CloseAppPicker();
                return;
            }

            _reporting = true;
            CloseAppPicker();
            Hide();
            if (!AppWindowSwitcher.Activate(currentChoice))
            {
                ShowGate();
                MessageText.Text = GatesCopy.AppGoneChooseAnother;
                return;
            }
            var foreground = ForegroundObserver.Current();
            if (foreground is null || foreground.ProcessId != currentChoice.App.ProcessId)
                throw new InvalidOperationException(GatesCopy.CannotSwitchApp);
            // Raised only after the chosen process is confirmed in the foreground.
            ForegroundActivated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            ShowGate();
            MessageText.Text = exception.Message;
        }
        finally
        {
            _reporting = false;
            OpenAllowedButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// Sends each window's Candidate with the allowedApps command; callers match the returned app
    /// ids to window ids.
    /// </summary>
    private Task<LocalResponse> FindAllowedAppsAsync(
        IEnumerable<AppWindowChoice> windows) => _pipe.SendAsync(new
        {
            command = "allowedApps",
            candidates = windows.Select(window => window.Candidate).ToArray(),
        });

    private void CancelAppPicker_Click(object sender, RoutedEventArgs e) => CloseAppPicker();

    /// <summary>
    /// Also clears _appWindows so a later pick cannot use a stale list.
    /// </summary>
    private void CloseAppPicker()
    {
        AppPicker.Visibility = Visibility.Collapsed;
        AllowedAppList.ItemsSource = null;
        _appWindows = new Dictionary<int, AppWindowChoice>();
    }

    /// <summary>
    /// Opens the checklist window on the chore with no page, which shows the chore's example.
    /// </summary>
    private Task ShowExampleAsync(string choreId) => ShowChecklistAsync(choreId, null);

    private async void Excuse_Click(object sender, RoutedEventArgs e)
    {
        if (_chore is not { } chore) return;
        // DateKey is passed only for chores carried over from last night; a null page shows
        // CannotOpenPage.
        var page = WebNavigation.ExcusePage(chore.Id, chore.FromLastNight ? chore.DateKey : null);
        if (page is null)
        {
            MessageText.Text = GatesCopy.CannotOpenPage;
            return;
        }
        await ShowChecklistAsync(chore.Id, page);
    }

    /// <summary>
    /// Gets a sign-in link first, then opens the checklist window modally with the chore, page and
    /// a freshness line that, unlike the footer, includes the password state and time zone. After
    /// it closes the status is refreshed. _reporting blocks a second dialog, and finally brings the
    /// gate back to the front when it is still visible.
    /// </summary>
    private async Task ShowChecklistAsync(string? choreId, Uri? page)
    {
        if (_reporting) return;
        _reporting = true;
        try
        {
            var signIn = await CreateWebSignInUriAsync();
            new ChecklistWindow(this, signIn,
                _response?.Snapshot?.KidName, CreateWebSignInUriAsync, RefreshStatusAsync,
                _pipe)
                { Topmost = true, ChoreId = choreId, Page = page,
                  Freshness = _response is { } response
                      ? GatesCopy.StatusLine(response.LastSyncedAt, DateTimeOffset.UtcNow,
                          response.ProtectionMode,
                          response.Snapshot?.Policy.DontBlock ?? false,
                          response.FailedOpenReason, response.PasswordOff,
                          response.Snapshot?.Policy.TimeZoneIdentifier) : null }
                .ShowDialog();
            await RefreshStatusAsync();
        }
        catch (Exception exception) { MessageText.Text = exception.Message; }
        finally
        {
            _reporting = false;
            if (IsVisible) Activate();
        }
    }

    /// <summary>
    /// Throws when the reply fails or has no URL; also passed to the checklist window so it can ask
    /// for a fresh link.
    /// </summary>
    private async Task<Uri> CreateWebSignInUriAsync()
    {
        var response = await _pipe.SendAsync(new { command = "webSignIn" });
        if (!response.Ok || response.WebSignInUrl is null)
            throw new InvalidOperationException(
                response.Error ?? GatesCopy.CannotSignInChecklist);
        return new Uri(response.WebSignInUrl);
    }

    /// <summary>
    /// Throws on failure; a successful reply is discarded here.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        var response = await _pipe.SendAsync(new { command = "refresh" });
        if (!response.Ok) throw new InvalidOperationException(
            response.Error ?? GatesCopy.CannotRefreshRules);
    }

    private void Accessibility_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Controls.Button { ContextMenu: { } menu }) return;
        menu.PlacementTarget = (UIElement)sender;
        menu.IsOpen = true;
    }

    private void AccessibilityTool_Click(object sender, RoutedEventArgs e)
    {
        // The item's Tag holds an executable name, resolved against the Windows system folder and
        // started through the shell; a failure is shown in MessageText.
        if (sender is not Controls.MenuItem { Tag: string executable }) return;
        try
        {
            Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), executable))
                { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageText.Text = GatesCopy.CannotOpenTool(exception.Message);
        }
    }

    private async void Testing_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the item during the call keeps it from running twice.
        if (!TestingMenuItem.IsEnabled) return;
        TestingMenuItem.IsEnabled = false;
        try { await _setTestingDisabled(true); }
        catch (Exception exception) { MessageText.Text = exception.Message; }
        finally { TestingMenuItem.IsEnabled = true; }
    }

    /// <summary>
    /// Opens the stuck dialog with a way to start a safety release and relays its quit request.
    /// After it closes, fetches a fresh snapshot: with no gate reason left the gate hides,
    /// otherwise it re-renders.
    /// </summary>
    private async void Stuck_Click(object sender, RoutedEventArgs e)
    {
        if (_response is null || _reporting) return;
        _reporting = true;
        try
        {
            var dialog = new StuckWindow(this, _response, StartSafetyReleaseAsync)
            {
                Topmost = true,
            };
            dialog.QuitRequested += (_, _) => QuitRequested?.Invoke(this, EventArgs.Empty);
            dialog.ShowDialog();
            var refreshed = await _pipe.SendAsync(new { command = "snapshot" });
            if (!refreshed.Ok)
            {
                MessageText.Text = refreshed.Error;
                return;
            }
            _response = refreshed;
            // True when the decision is null or its reason is None.
            if (refreshed.Decision is not { Reason: not GateReason.None })
                Hide();
            else Update(refreshed, _heldApp);
        }
        catch (Exception exception) { MessageText.Text = exception.Message; }
        finally { _reporting = false; if (IsVisible) Activate(); }
    }

    /// <summary>
    /// App details are sent only when an app was held; its cluster comes from the stored response.
    /// </summary>
    private Task<LocalResponse> StartSafetyReleaseAsync() =>
        _pipe.SendAsync(new
        {
            command = "safetyRelease",
            app = _heldApp is null ? null
                : new { name = _heldApp.Name, executable = _heldApp.Executable, cluster = _response?.CurrentCluster },
        });

    private void ReportBug_Click(object sender, RoutedEventArgs e) => ShowBugReport();

    /// <summary>
    /// AllowClose must be set before Close, or the Closing handler cancels it.
    /// </summary>
    public void PrepareToQuit()
    {
        AllowClose = true;
        Close();
    }

    private void Window_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Handled stops the right-click going further; a right-click anywhere on the gate opens
        // the report.
        e.Handled = true;
        ShowBugReport();
    }

    private void ShowBugReport()
    {
        if (_reporting) return;
        _reporting = true;
        try
        {
            // Captured before the report window opens, so the screenshot shows the gate itself.
            var screenshot = WindowScreenshot.Capture(this);
            // Topmost keeps the form above the gate, which itself stays on top.
            new BugReportWindow(this, _pipe, "gate", screenshot, null)
            { Topmost = true }.ShowDialog();
        }
        catch (Exception exception)
        {
            // Errors use a message box, not MessageText.
            MessageBox.Show(exception.Message, GatesCopy.CannotOpenFeedback, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _reporting = false;
            if (IsVisible) Activate();
        }
    }

    /// <summary>
    /// Stops the check timer and releases the keyboard hook when the window finally closes.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _checkTimer.Stop();
        _keyboard.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Headline modes returned by Headline; they choose the eyebrow, title and body text on chore
    /// gates.
    /// </summary>
    private enum ChoreHeadline
    {
        /// <summary>
        /// A chore is named, or the gate is not for chores.
        /// </summary>
        Named,
        /// <summary>
        /// Within AfterTickHold of a check-off and before a new sync; title and eyebrow are left
        /// unchanged.
        /// </summary>
        AfterTick,
        /// <summary>
        /// Waiting for a refresh to name the chore.
        /// </summary>
        Checking,
        /// <summary>
        /// A sync finished with no chore named, or no sync came within CannotCheckAfter.
        /// </summary>
        CannotCheck,
    }
}
