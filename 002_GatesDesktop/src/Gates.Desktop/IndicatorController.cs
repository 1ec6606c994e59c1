/*
 * Shows an on-screen warning for the current countdown, chore reminder or received photo: a
 * topmost tile near the bottom-right of the work area, a full-screen border, and a small pill the
 * tile can fold into. Update, UpdateReturn and UpdateChoreReminder each fill the same controls,
 * which EnsureWindows builds on the first call. Each then picks a layout, builds a PillView and
 * hands off to ShowTile, which decides between tile, pill and border. Identity strings remember
 * per-countdown fold, open and dismiss choices, and a running preview timer keeps normal updates
 * away from the border renderers. Buttons send snooze and chore-check commands through the pipe,
 * and Announce plays each countdown step's audio cue once.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Gates.Core;

namespace Gates.Desktop;

/// <summary>
/// The pipe carries the snooze and checkChore commands, and refresh, when given, is awaited after a
/// chore check succeeds so the caller can pull fresh state.
/// </summary>
public sealed class IndicatorController(
    GatesPipeClient pipe,
    Func<Task>? refresh = null)
{
    // The tile card's outer width: its content width plus the card's
    // padding and border. The window adds the shadow margin around it.
    private const double TileWidth = 340;
    // What the tile's content lays out into.
    private const double TileContentWidth = 306;
    /// <summary>
    /// Field copy of the constructor's pipe. SendActionAsync and CheckChoreAsync send their
    /// commands through this field.
    /// </summary>
    private GatesPipeClient pipe = pipe;
    private readonly Func<Task>? refresh = refresh;
    /// <summary>
    /// Receipts of the form "identity/stepAt" for steps already handled. Add returning false stops
    /// Announce from handling the same step of the same countdown twice.
    /// </summary>
    private readonly HashSet<string> _announced = [];
    /// <summary>
    /// Second gate in Announce, keyed by the countdown clock's receipt key. A step is voiced only
    /// when Mark accepts it.
    /// </summary>
    private readonly WarningAnnouncementHistory _played = new();
    /// <summary>
    /// Turns a countdown into the seconds left, a deadline and a receipt key. Update resets it
    /// whenever nothing is counting down.
    /// </summary>
    private readonly CountdownClock _countdownClock = new();
    /// <summary>
    /// Next returns the ladder step that is due for a deadline and minute count, or null when no
    /// step should play now.
    /// </summary>
    private readonly WarningStepTracker _warningSteps = new();
    /// <summary>
    /// Click-through window spanning the whole virtual screen. CreateBorder builds it, and it holds
    /// _borderEdge and _borderCue.
    /// </summary>
    private Window? _border;
    /// <summary>
    /// The painted edge inside _border. Thickness, appearance, pulse and animation are all set on
    /// it.
    /// </summary>
    private BorderFrame? _borderEdge;
    /// <summary>
    /// Amber frame that sits above the edge at opacity 0. FlashVisibleWarning briefly raises its
    /// opacity when a step is announced.
    /// </summary>
    private Border? _borderCue;
    /// <summary>
    /// Tracks whether the pulse animation is running, so SetBorderPulse does not restart it on
    /// every update.
    /// </summary>
    private bool _borderPulsing;
    /// <summary>
    /// The chosen border style. Later code dereferences it with !, so it is expected to stay
    /// non-null.
    /// </summary>
    private BorderAppearance? _appearance = BorderAppearance.Default;
    private bool _timerHidden;
    private WarningAudio? _warningAudio;
    private WarningAudioSettings _audioSettings = WarningAudioSettings.Default;
    /// <summary>
    /// Set by the host. UsingComposition additionally needs _compositionFailed to be false.
    /// </summary>
    private bool _compositionEnabled;
    /// <summary>
    /// Set when an overlay throws. Rendering then falls back to the WPF border window until
    /// SetCompositionEnabled resets the flag.
    /// </summary>
    private bool _compositionFailed;
    /// <summary>
    /// One composition overlay per monitor, keyed by the screen's device name. ShowBorderRenderer
    /// prunes entries for monitors that are gone.
    /// </summary>
    private readonly Dictionary<string, DirectCompositionBorder> _compositionBorders = [];
    /// <summary>
    /// Set 30 minutes ahead by the hide button on a chore tile. Folded compares it with the current
    /// UTC time, and opening the pill resets it to MinValue.
    /// </summary>
    private DateTimeOffset _choreReminderHiddenUntil = DateTimeOffset.MinValue;
    private Button _hideTimer = null!;
    /// <summary>
    /// Non-null while a border or composition preview runs. Most border and pill code checks it and
    /// leaves the renderers alone until the preview ends.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _previewTimer;
    /// <summary>
    /// Marks a preview started by PreviewComposition. Only then does EndPreview tear overlays down
    /// and reshow the wanted border.
    /// </summary>
    private bool _compositionPreview;
    /// <summary>
    /// Whether the ladder wants a border for the current countdown. HideBorder clears it so a
    /// preview's end knows not to restore the border.
    /// </summary>
    private bool _borderWanted;
    private Window? _tile;
    private PillPreferences _pillPreferences = new(null);
    private CountdownPill? _pill;
    private PillView? _pillView;
    /// <summary>
    /// Identity of what the tile shows now: a countdown identity, "chore/" plus an id, or null for
    /// a photo. The next four fields compare against it to remember the user's choices per
    /// countdown.
    /// </summary>
    private string? _pillIdentity;
    /// <summary>
    /// Identity whose pill the user dismissed. That pill stays hidden until the identity changes or
    /// ApplyPillPreference clears it.
    /// </summary>
    private string? _hiddenPillIdentity;
    /// <summary>
    /// Identity the user folded with the hide button on a countdown tile.
    /// </summary>
    private string? _foldedIdentity;
    /// <summary>
    /// Identity the user reopened from the pill. It overrides the automatic folding in Folded.
    /// </summary>
    private string? _openedIdentity;
    /// <summary>
    /// Identity folded because a full-screen app hid the pointer. It stays folded for as long as
    /// that app fills the screen.
    /// </summary>
    private string? _autoFoldedIdentity;
    /// <summary>
    /// Received photo the user hid. ShowPhotoOnly keeps the tile hidden while the same photo id is
    /// current.
    /// </summary>
    private ChorePhotoView? _photoHidden;
    /// <summary>
    /// Work area, in window units, of the monitor under the pointer when the tile was last shown.
    /// Reposition falls back to the primary work area while it is null.
    /// </summary>
    private System.Windows.Rect? _tileWorkArea;
    private System.Windows.Shapes.Path _eyebrowIcon = null!;
    private TextBlock _eyebrow = null!;
    private Border _notePanel = null!;
    private TextBlock _note = null!;
    private StackPanel _countRow = null!;
    private TextBlock _countPrefix = null!;
    private TextBlock _count = null!;
    private TextBlock _countSuffix = null!;
    private TextBlock _choreTitle = null!;
    private TextBlock _overdueText = null!;
    private Border _barTrack = null!;
    private Border _barFill = null!;
    private Border _requestPanel = null!;
    private TextBlock _requestMessage = null!;
    private TextBlock _requestMeta = null!;
    private WrapPanel _actions = null!;
    private Button _action = null!;
    private Button _notifyParent = null!;
    private Button _done = null!;
    private StackPanel _choreRows = null!;
    private Button _moreChores = null!;
    /// <summary>
    /// Key of the chore list that was last rendered. RenderChoreRows rebuilds the buttons only when
    /// the key changes.
    /// </summary>
    private string? _choreRowsKey;
    private TextBlock _photoWhere = null!;
    private Button _example = null!;
    private TextBlock _footer = null!;
    private TextBlock _why = null!;
    private TextBlock _message = null!;
    private StackPanel _receivedPanel = null!;
    private System.Windows.Controls.Image _receivedImage = null!;
    private TextBlock _receivedCaption = null!;
    private DockPanel _footerRow = null!;
    /// <summary>
    /// True while a checkChore command is in flight. All done buttons stay disabled and a second
    /// check is refused.
    /// </summary>
    private bool _checkingChore;
    /// <summary>
    /// True while a snooze command is in flight. It keeps _action disabled across updates.
    /// </summary>
    private bool _sendingAction;
    private ChorePhotoView? _receivedPhoto;
    private System.Windows.Media.ImageSource? _receivedPhotoImage;
    /// <summary>
    /// Null in reminders-only mode and on the return countdown, and SendActionAsync refuses to send
    /// while it is null.
    /// </summary>
    private DashboardSnapshot? _snapshot;
    /// <summary>
    /// Last countdown shown that was not an approved one. When no countdown remains, Update
    /// announces its zero step once its close time has passed.
    /// </summary>
    private WarningCountdown? _lastCountdown;
    /// <summary>
    /// Recomputed on each Update. SendActionAsync checks it again at click time.
    /// </summary>
    private bool _canSnooze;
    /// <summary>
    /// Chore the tile's single Done button checks off. It is read when the button is clicked, not
    /// when the button is built.
    /// </summary>
    private string? _tileChoreId;
    /// <summary>
    /// Cluster of the latest update. It is passed with NotifyParentRequested.
    /// </summary>
    private string _cluster = "other";
    /// <summary>
    /// True for chore tiles. It makes hiding time-based for 30 minutes instead of per identity.
    /// </summary>
    private bool _choreTile;

    /// <summary>
    /// SetWindowPos flags SWP_NOSIZE, SWP_NOMOVE and SWP_NOACTIVATE, used to change only the
    /// z-order.
    /// </summary>
    private const uint NoSize = 1;
    private const uint NoMove = 2;
    private const uint NoActivate = 0x10;
    /// <summary>
    /// GWL_EXSTYLE index and the WS_EX_TRANSPARENT, WS_EX_TOOLWINDOW, WS_EX_LAYERED and
    /// WS_EX_NOACTIVATE extended styles that MakeClickThrough ORs in.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x20;
    private const long WsExToolWindow = 0x80;
    private const long WsExLayered = 0x80000;
    private const long WsExNoActivate = 0x8000000;

    /// <summary>
    /// An approved request is shown only if its last activity falls within this span of server
    /// time, so a stale approval does not keep the teal tile up.
    /// </summary>
    private static readonly TimeSpan ApprovedShownFor = TimeSpan.FromMinutes(2);
    /// <summary>
    /// How long the hide button suppresses a chore reminder.
    /// </summary>
    private static readonly TimeSpan ChoreReminderHideFor = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Reads the window's extended style as a pointer-sized value for MakeClickThrough.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);

    /// <summary>
    /// Used by KeepBorderOnTop to put the border window back at the top of the topmost band.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y,
        int width, int height, uint flags);

    /// <summary>
    /// Raised when a composition overlay throws, after the flag is set and the overlays are
    /// disposed.
    /// </summary>
    public event EventHandler? CompositionFailed;
    // Raised when the pill itself asks to be switched off.
    public event EventHandler? PillDisableRequested;
    /// <summary>
    /// Carries the checked chore's id, raised only after the daemon answers Ok.
    /// </summary>
    public event EventHandler<string>? ChoreChecked;
    /// <summary>
    /// Raised by the more-chores link and the example-photo link, each after hiding the tile.
    /// </summary>
    public event EventHandler? ChecklistRequested;
    /// <summary>
    /// Carries _cluster at the moment the button is clicked.
    /// </summary>
    public event EventHandler<string>? NotifyParentRequested;

    /// <summary>
    /// Update and UpdateChoreReminder apply this after computing their rows. A change therefore
    /// shows on the next update, not at once.
    /// </summary>
    public bool ActionsOff { get; set; }

    // Policy turns the action row and the chore rows off as a whole.
    private void HideActionsIfOff()
    {
        // Only collapses. RestoreSharedLayout makes _actions visible again at the start of every
        // layout, so the rows come back once the property is false.
        if (!ActionsOff)
            return;
        _actions.Visibility = Visibility.Collapsed;
        _choreRows.Visibility = Visibility.Collapsed;
        _moreChores.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Clearing the opened identity puts an already reopened tile back under Folded's rules, so
    /// hiding the timer takes effect for the current countdown too.
    /// </summary>
    public void SetTimerHidden(bool hidden)
    {
        _timerHidden = hidden;
        _openedIdentity = null;
    }

    /// <summary>
    /// Update and the border code only play sound through this player with these settings. Until
    /// this is called, _warningAudio is null and Play is skipped.
    /// </summary>
    internal void ConfigureAudio(WarningAudio player, WarningAudioSettings settings)
    {
        _warningAudio = player;
        _audioSettings = settings;
    }

    /// <summary>
    /// A running composition preview is ended first, because EndPreview may reshow a renderer.
    /// Clearing _compositionFailed allows a retry after an earlier overlay failure. Everything is
    /// hidden here, and the next ShowTile draws the border with the new setting.
    /// </summary>
    public void SetCompositionEnabled(bool enabled)
    {
        if (_compositionPreview)
            EndPreview();
        _compositionEnabled = enabled;
        _compositionFailed = false;
        DisposeCompositionBorders();
        SetBorderPulse(false);
        _borderEdge?.SetAnimating(false);
        _border?.Hide();
    }

    /// <summary>
    /// _message is null until EnsureWindows has built the tile. A time request clears the line, and
    /// any other request shows the sent note.
    /// </summary>
    public void NotifySent(bool timeAsk)
    {
        if (_message != null)
            _message.Text = timeAsk ? "" : GatesCopy.NoteSent;
    }

    // `remindersOnly` shows the tile without a countdown to snooze:
    // time limits are switched off, so a chore reminder shows instead of
    // vanishing. It also skips the optimistic APPROVED state below.
    public void Update(DashboardSnapshot snapshot, string cluster, DateTimeOffset? snoozeUntil,
                       bool remindersOnly = false)
    {
        // Null in reminders-only mode, which also makes the snooze button refuse to send.
        _snapshot = remindersOnly ? null : snapshot;
        _tileChoreId = null;
        _cluster = cluster;
        // The current zone may be null. Eyebrow, footer and explanation text each take a different
        // branch for that case.
        var zone = snapshot.Current.Window;
        var timezone = snapshot.Policy.TimeZoneIdentifier;
        var countdown = WarningLadder.Countdown(
            snapshot.Policy, snapshot.Current, cluster, snapshot.ServerTime);
        // Restores decides from the daemon's own snooze state whether a snooze is active for this
        // cluster.
        var snoozed = !remindersOnly && SnoozeRules.Restores(
            snapshot.Current, cluster, snapshot.ServerTime, snapshot.Policy);
        // A later local snooze end still counts as snoozed while the daemon reports no
        // ActiveSnooze.
        if (snapshot.Current.ActiveSnooze == null &&
            snoozeUntil is { } until && until > snapshot.ServerTime)
            snoozed = !remindersOnly; // daemon writes snooze asynchronously after ack
        var opportunity = remindersOnly ? null : SnoozeRules.Opportunity(
            snapshot.Current, cluster, snapshot.ServerTime, snapshot.Policy);
        // A snooze replaces the countdown with one ending when the snooze ends. Its identity
        // includes the end time in round-trip format, so a new snooze end gives a new identity and
        // fresh announcements. Minutes round up: 9 min 10 s left gives 10.
        if (snoozed)
        {
            var snoozeEnd = snapshot.Current.ActiveSnooze?.Until
                ?? snoozeUntil!.Value;
            countdown = new WarningCountdown(
                $"snooze/{cluster}/{snoozeEnd:O}", snoozeEnd, cluster,
                Math.Max(0, (int)Math.Ceiling((snoozeEnd - snapshot.ServerTime).TotalMinutes)));
        }
        else if (countdown == null && opportunity != null)
        {
            // No ladder countdown but snooze is still possible: a zero-minute countdown that
            // closes when the opportunity does keeps the tile up, so the snooze button has
            // somewhere to show.
            countdown = new WarningCountdown(
                $"{opportunity.WindowId}/closed/{cluster}",
                opportunity.CloseAt, cluster, 0);
        }
        // While snoozed without a live countdown, the last visible one
        // is held.
        if (countdown == null && snoozed && _lastCountdown != null)
            countdown = _lastCountdown;
        // The chore plan's own countdown, if a chore holds groups closed. It is skipped in
        // reminders-only mode.
        var chorePlanCountdown = remindersOnly ? null : WarningLadder.ChoreCountdown(
            snapshot.Policy, snapshot.Current, snapshot.Chores, snapshot.ServerTime);
        // The chore countdown wins when nothing else counts down. It also wins when the other
        // countdown closes no earlier than the chore one and the chore's groups include this
        // cluster, ignoring case. Example: a time countdown closing at 17:00 and a chore closing
        // at 16:30 that holds this cluster gives the chore countdown; a chore closing at 17:30
        // does not.
        var choreCountdown = chorePlanCountdown != null &&
            (countdown == null || countdown.ClosesAt >= chorePlanCountdown.Countdown.ClosesAt &&
             chorePlanCountdown.Groups.Contains(countdown.Cluster, StringComparer.OrdinalIgnoreCase))
            ? chorePlanCountdown.Countdown
            : null;
        if (choreCountdown != null) countdown = choreCountdown;
        // The request feeds the approved test below, the pending flag and the request panel. It is
        // null in reminders-only mode.
        var request = remindersOnly ? null : snapshot.CurrentRequest();
        // The approved state is optimistic: until the state naming the
        // window arrives it covers the reconcile round-trip, and lapses
        // after a short time instead of holding after a failure.
        var approved = countdown == null && request?.State == AccessRequestState.Approved
            && request.Minutes != null
            && snapshot.ServerTime - request.ActivityAt < ApprovedShownFor
            && zone?.Postures.GetValueOrDefault(cluster) is { IsOpen: true };

        // approved needs no countdown, an approved request with minutes, activity within
        // ApprovedShownFor and an open posture for this cluster. When neither applies, the clock
        // resets, a countdown that has closed is announced at zero minutes, and the tile shows the
        // received photo or hides.
        if (countdown == null && !approved)
        {
            _countdownClock.Reset();
            if (_lastCountdown is { } ended && snapshot.ServerTime >= ended.ClosesAt)
                Announce(ended, 0, true);
            _lastCountdown = null;
            if (_receivedPhoto != null)
            {
                ShowPhotoOnly(snapshot);
                return;
            }
            Hide();
            return;
        }

        if (countdown == null)
        {
            // zone is non-null here because approved required zone's posture for the cluster to be
            // open. The synthetic countdown runs to the zone's end and rounds minutes up.
            var end = zone!.End;
            countdown = new WarningCountdown(
                $"{zone.Id}/approved", end, cluster,
                Math.Max(0, (int)Math.Ceiling((end - snapshot.ServerTime).TotalMinutes)));
        }
        else if (snoozed && choreCountdown == null)
        {
            // A snoozed, non-chore countdown gets "/snooze" appended to its identity and closes
            // when the snooze ends. Announcements and fold choices therefore treat the snooze as a
            // separate countdown.
            var resumesAt = snapshot.Current.ActiveSnooze?.Until ?? snoozeUntil!.Value;
            countdown = countdown with
            {
                Identity = countdown.Identity + "/snooze",
                ClosesAt = resumesAt,
                MinutesRemaining = Math.Max(0,
                    (int)Math.Ceiling((resumesAt - snapshot.ServerTime).TotalMinutes))
            };
        }
        // A new identity clears the feedback line, so a "Snoozed" or error text from the previous
        // countdown does not carry over.
        if (_lastCountdown?.Identity != countdown.Identity && _message != null)
            _message.Text = "";

        // The synthetic approved countdown is never remembered, so the zero-minute announcement
        // when countdowns stop cannot fire for it.
        if (!approved)
            _lastCountdown = countdown;

        // Must run before any control is touched, because the controls are created here on first
        // use.
        EnsureWindows();
        ShowWarningLayout();
        SetTint(approved ? "Teal" : "Amber");
        // Order of the eyebrow choice: no zone gives the counting word, then a chore hold, then an
        // open approval, then the zone counting down.
        _eyebrow.Text = zone == null
            ? GatesCopy.CountingWord
            : choreCountdown != null
                ? GatesCopy.WarningEyebrow(GatesCopy.ZoneName(zone))
                : approved
                    ? GatesCopy.ZoneOpenEyebrow(GatesCopy.ZoneName(zone))
                    : GatesCopy.ZoneCountingEyebrow(GatesCopy.ZoneName(zone));
        // Seconds come from the countdown clock, not from MinutesRemaining. The count text, the
        // pill and Announce all use the same figure.
        var closeSeconds = _countdownClock.Seconds(countdown, snapshot.ServerTime);
        _count.Text = CountdownDisplay.Count(closeSeconds);
        // A device-locked grant only knows when its day counts as over:
        // the window's end time would be a lie, so the tile says the
        // phase closes instead.
        var lockedStretch = !approved && !remindersOnly && !snoozed && choreCountdown == null &&
            snapshot.Policy.Windows.FirstOrDefault(window =>
                window.Start == countdown.ClosesAt) is
                { GrantKind: GrantKind.PauseAll, GrantPhase: GrantPhase.Effect } nextWindow
            && nextWindow.DeviceLocked;
        // lockedStretch holds only for a plain countdown whose close time is exactly the start of
        // a policy window that is a PauseAll grant in its Effect phase and is device-locked. Then
        // the count shows a prefix and no closing time.
        _countPrefix.Text = lockedStretch ? GatesCopy.PillPrefix(true, false) : "";
        _countPrefix.Visibility = lockedStretch ? Visibility.Visible : Visibility.Collapsed;
        var boundaryLocal = PolicyTime.Clock(countdown.ClosesAt, timezone);
        _countSuffix.Text = lockedStretch
            ? ""
            : choreCountdown != null
                ? GatesCopy.HoldsAtShort(boundaryLocal)
                : GatesCopy.LeftForAt(cluster, boundaryLocal);
        // Falls back to 15 minutes when the ladder lists no steps. The bar fill is
        // MinutesRemaining over the first step, clamped to 0–1: 6 of 15 minutes gives 0.4 × 306 ≈
        // 122.4 wide. An approved tile fills the bar.
        var firstStep = WarningLadder.Minutes.Count == 0 ? 15 : WarningLadder.Minutes[0];
        _barFill.Width = approved ? TileContentWidth
            : Math.Clamp(countdown.MinutesRemaining / (double)firstStep, 0, 1) * TileContentWidth;
        // Only a chore countdown looks for a chore due for a reminder. That chore's reopen note
        // fills the note panel, which collapses when the text is empty.
        var dueChore = choreCountdown == null ? null :
            chorePlanCountdown!.Chores.FirstOrDefault(chore => chore.IsDueForReminder);
        _note.Text = dueChore == null ? "" : GatesCopy.ChoreReopened(
            dueChore.Title, dueChore.ReopenNote);
        _notePanel.Visibility = _note.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Pending means the request is still pending and has not expired by server time.
        var pending = request?.State == AccessRequestState.Pending &&
            snapshot.ServerTime < request.ExpiresAt;
        // Snooze is offered only for a plain, unsnoozed, unapproved countdown with an open
        // opportunity and at least one snooze left.
        _canSnooze = !remindersOnly && !snoozed && !approved && choreCountdown == null &&
            opportunity != null && snapshot.Current.SnoozesRemaining > 0;
        // While snoozed the button stays visible but says Snoozed and is disabled by the next
        // line. Otherwise its label counts the snoozes left.
        _action.Content = snoozed ? GatesCopy.Snoozed
            : GatesCopy.SnoozeButton(snapshot.Current.SnoozesRemaining);
        _action.Visibility = choreCountdown == null && !approved && !remindersOnly &&
            (snoozed || _canSnooze)
            ? Visibility.Visible : Visibility.Collapsed;
        // Also disabled while a snooze command is in flight, so repeated clicks send only once.
        _action.IsEnabled = !_sendingAction && !snoozed && _canSnooze;

        // Notify-parent is hidden for chore holds, approvals, reminders-only mode, a pending
        // request, always-open clusters and the "tempo" cluster.
        _notifyParent.Visibility = choreCountdown == null && !approved && !remindersOnly &&
            !pending && !AppGroups.IsAlwaysOpen(cluster) && cluster != "tempo"
            ? Visibility.Visible : Visibility.Collapsed;

        // TileDones gives the chores the tile can check off plus a count of extra chores that are
        // not listed.
        IReadOnlyList<ChoreOccurrence> doneChores;
        int donesMore;
        if (choreCountdown != null)
            (doneChores, donesMore) = chorePlanCountdown!.TileDones();
        else
            (doneChores, donesMore) = (Array.Empty<ChoreOccurrence>(), 0);
        // Exactly one checkable chore gets the Done button in the action row. Two or more are
        // listed as rows instead, and _tileChoreId takes the first id either way.
        var singleChore = doneChores.Count == 1 ? doneChores[0] : null;
        _tileChoreId = doneChores.FirstOrDefault()?.Id;
        _done.Visibility = singleChore == null ? Visibility.Collapsed : Visibility.Visible;
        _done.IsEnabled = !_checkingChore;
        if (singleChore != null)
        {
            // When the single chore is the due one, its title is already in the note, so the
            // button says only the check word. Otherwise it appends " · " and the title.
            var doneLabel = dueChore?.Id == singleChore.Id
                ? GatesCopy.ChoreCheckButton
                : GatesCopy.ChoreCheckButton + " · " + singleChore.Title;
            _done.Content = DashboardRows.IconText(
                "CheckIcon", doneLabel, "Paper", 15, 14, null, 8);
            // Screen readers always get the chore title in the button's name, even when the
            // visible label omits it.
            AutomationProperties.SetName(_done,
                GatesCopy.ChoreCheckButton + ": " + singleChore.Title);
        }
        // The done rows are buttons too, so they must stand down while a
        // check is in flight.
        RenderChoreRows(singleChore == null ? doneChores : Array.Empty<ChoreOccurrence>(), donesMore);
        // The action row collapses when none of its three buttons is visible, so it leaves no
        // empty gap.
        _actions.Visibility = _action.Visibility == Visibility.Visible ||
                               _notifyParent.Visibility == Visibility.Visible ||
                               _done.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
        HideActionsIfOff();
        // The example-photo link shows only for a single chore that has an example and does not
        // need a photo. It carries the chore id in Tag.
        _example.Visibility = singleChore?.HasExamplePhoto == true && !singleChore.NeedsPhoto
            ? Visibility.Visible : Visibility.Collapsed;
        _example.Tag = singleChore?.Id;
        var next = snapshot.Policy.NextDisplayWindow(snapshot.ServerTime);
        // The footer names the next display window, except in reminders-only mode or when the
        // example link takes the row.
        _footer.Text = remindersOnly ? GatesCopy.NothingCloses
            : _example.Visibility == Visibility.Visible || next == null ? ""
            : GatesCopy.ZoneNext(GatesCopy.ZoneName(next));
        // Names the zone only when snooze is not possible and the zone forbids snoozing.
        // RenderRequest uses it to word the request status.
        var unavailableZone = opportunity == null && zone is { SnoozeAllowed: false }
            ? GatesCopy.ZoneName(zone) : null;
        RenderRequest(request, snapshot, pending, unavailableZone);
        // The explanation line under Why: for a chore hold it gives zone, chore titles and the
        // groups held until the boundary. Otherwise it gives the reminders-mode change time,
        // nothing without a zone, or the cluster's posture (Shut when missing) and when it closes.
        _why.Text = choreCountdown != null
            ? (zone == null ? "" : GatesCopy.ZoneName(zone) + " · ")
              + (chorePlanCountdown!.Chores.Count == 0 ? ""
                  : string.Join(", ", chorePlanCountdown.Chores.Select(chore => chore.Title)) + " · ")
              + GatesCopy.TileHoldsAt(chorePlanCountdown.Groups, boundaryLocal)
            : remindersOnly ? GatesCopy.TileRemindersChange(boundaryLocal)
            : zone is not { } currentZone ? ""
            : GatesCopy.TilePostureCloses(
                GatesCopy.ZoneName(currentZone), cluster,
                GatesCopy.Posture(currentZone.Postures.GetValueOrDefault(cluster) ?? Posture.Shut),
                boundaryLocal);
        // Makes the hide button suppress the tile for half an hour instead of folding it per
        // identity.
        _choreTile = choreCountdown != null;
        _hideTimer.Content = _choreTile ? GatesCopy.HideForHalfHour : GatesCopy.HideTimer;

        var prefix = GatesCopy.PillPrefix(lockedStretch, approved || remindersOnly);
        // Fold, open and dismiss choices are tracked against this identity. A changed identity
        // shows the tile again even if the last one was folded.
        _pillIdentity = countdown.Identity;
        // Pill fraction is seconds left over the first step in seconds: 450 s of 15 minutes gives
        // 0.5. An approved pill is full, and it is marked urgent at 120 s or less unless approved.
        _pillView = new PillView(
            _count.Text,
            approved ? 1 : Math.Max(0, closeSeconds) / (firstStep * 60d),
            approved,
            !approved && closeSeconds <= 120,
            closeSeconds,
            prefix);
        // Tile and border may fold into the pill here, because a countdown is running.
        ShowTile(snapshot, remindersOnly, closeSeconds, true, true);

        // Minutes round up from seconds, so 61 s is 2 minutes. A chore countdown speaks the chore
        // plan's voice line at its first step, and a locked stretch speaks the pause line.
        if (!approved)
            Announce(countdown, Math.Max(0,
                (int)Math.Ceiling(closeSeconds / 60d)),
                WarningLadder.ShouldSpeak(snapshot.Policy.Ladder, zone?.Zone ?? ""),
                choreCountdown != null ? chorePlanCountdown!.Voice
                : lockedStretch ? GatesCopy.PauseVoice : null);
    }

    // Screen time switched off on the password screen: the same tile and
    // pill as a countdown, saying when the PC's time ends.
    public void UpdateReturn(DashboardSnapshot snapshot, PasswordScreenTimeOff off, string cluster)
    {
        // Runs the same tile and pill as a countdown, but takes its countdown from the
        // password-screen setting instead of the ladder.
        var serverTime = snapshot.ServerTime;
        var countdown = off.Countdown(cluster, serverTime);
        // No countdown for this cluster: the remembered countdown is dropped so no zero-minute
        // announcement follows, and everything hides.
        if (countdown == null)
        {
            _lastCountdown = null;
            Hide();
            return;
        }
        // A null snapshot keeps SendActionAsync from sending, since this tile offers no snooze.
        _snapshot = null;
        _tileChoreId = null;
        _cluster = cluster;

        // A new identity clears leftover feedback text, as in Update.
        if (_lastCountdown?.Identity != countdown.Identity && _message != null)
            _message.Text = "";
        _lastCountdown = countdown;

        EnsureWindows();
        ShowWarningLayout();
        SetTint("Amber");

        var timezone = snapshot.Policy.TimeZoneIdentifier;
        _eyebrow.Text = GatesCopy.PasswordOffEyebrow;
        // Seconds are taken straight from the close time, not through the countdown clock, and
        // round up.
        var closeSeconds = (int)Math.Ceiling((countdown.ClosesAt - serverTime).TotalSeconds);
        _count.Text = CountdownDisplay.Count(closeSeconds);
        _countSuffix.Text = "";
        var firstStep = WarningLadder.Minutes[0];
        _barFill.Width = Math.Clamp(countdown.MinutesRemaining / (double)firstStep, 0, 1)
            * TileContentWidth;
        _note.Text = "";
        _notePanel.Visibility = Visibility.Collapsed;
        _canSnooze = false;
        _action.Visibility = Visibility.Collapsed;
        _notifyParent.Visibility = Visibility.Collapsed;
        _done.Visibility = Visibility.Collapsed;
        // An empty list clears the chore rows and updates the row key, so stale buttons from a
        // chore tile disappear.
        RenderChoreRows(Array.Empty<ChoreOccurrence>(), 0);
        _actions.Visibility = Visibility.Collapsed;
        _example.Visibility = Visibility.Collapsed;
        _footer.Text = GatesCopy.PcBandTitle(off, timezone);
        _requestPanel.Visibility = Visibility.Collapsed;
        _why.Text = GatesCopy.PcBandBody(off, timezone);
        _choreTile = false;
        _hideTimer.Content = GatesCopy.HideTimer;

        _pillIdentity = countdown.Identity;
        _pillView = new PillView(
            _count.Text,
            Math.Max(0, closeSeconds) / (firstStep * 60d),
            false,
            closeSeconds <= 120,
            closeSeconds,
            GatesCopy.PillPrefix(false, false));
        // Hideable, so this countdown can fold into the pill like any other.
        ShowTile(snapshot, false, closeSeconds, true, true);
        // returning makes Announce speak the return wording for each step instead of the ladder's
        // voice.
        Announce(countdown,
            Math.Max(0, (int)Math.Ceiling(closeSeconds / 60d)),
            WarningLadder.ShouldSpeak(snapshot.Policy.Ladder, snapshot.Current.Window?.Zone ?? ""),
            returning: true);
    }

    /// <summary>
    /// Request panel text: nothing without a request, the sent line while pending, otherwise a
    /// status line. The status takes the snooze option and an unavailable zone into account.
    /// </summary>
    private void RenderRequest(
        AccessRequest? request, DashboardSnapshot snapshot, bool pending, string? unavailableZone)
    {
        _requestMessage.Text = request == null ? ""
            : pending ? GatesCopy.RequestSent
            : GatesCopy.RequestStatus(request, snapshot.ServerTime, _canSnooze, unavailableZone);
        // request is non-null here, because pending is only true for an existing request.
        _requestMeta.Text = pending
            ? GatesCopy.RequestStatus(request!, snapshot.ServerTime)
            : "";
        _requestMeta.Visibility = _requestMeta.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        // Teal edge for an approved request, amber for anything else. The panel collapses when the
        // message is empty.
        _requestPanel.BorderBrush = Paint(
            request?.State == AccessRequestState.Approved ? "Teal" : "Amber");
        _requestPanel.Visibility = _requestMessage.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A chore reminder tile: title and due text, no countdown, no snooze. It is keyed by chore id
    /// instead of a countdown identity.
    /// </summary>
    public void UpdateChoreReminder(DashboardSnapshot snapshot, ChoreOccurrence chore,
                                    bool remindersOnly)
    {
        // Null in reminders-only mode, as in Update. The chore tile never shows the snooze button,
        // so SendActionAsync is not reached from here.
        _snapshot = remindersOnly ? null : snapshot;
        _lastCountdown = null; // a stale timer announcement must not replay
        // Switching to another chore clears the feedback line from the previous one.
        if (_tileChoreId != chore.Id && _message != null) _message.Text = "";
        _tileChoreId = chore.Id;

        EnsureWindows();
        ShowChoreLayout();
        SetTint("Amber");

        var zone = snapshot.Current.Window;
        var timezone = snapshot.Policy.TimeZoneIdentifier;
        _eyebrow.Text = zone == null
            ? GatesCopy.RemindersOnlyMode
            : GatesCopy.ZoneName(zone) + " · "
                + (remindersOnly ? GatesCopy.RemindersOnlyMode : GatesCopy.TaskReminder);
        _choreTitle.Text = chore.Title;
        _overdueText.Text = GatesCopy.ChoreWhen(chore, snapshot.ServerTime, timezone);
        _done.Content = DashboardRows.IconText(
            "CheckIcon", GatesCopy.ChoreCheckButton, "Paper", 15, 14, null, 8);
        // A chore that needs a photo cannot be checked here, so the Done button hides and the
        // camera line shows instead. The action row follows the Done button.
        _done.Visibility = chore.NeedsPhoto ? Visibility.Collapsed : Visibility.Visible;
        _done.IsEnabled = !_checkingChore;
        AutomationProperties.SetName(_done, GatesCopy.ChoreCheckButton + ": " + chore.Title);
        _actions.Visibility = _done.Visibility;
        HideActionsIfOff();
        _photoWhere.Text = GatesCopy.NoCamera(snapshot.PhotoDeviceName);
        _photoWhere.Visibility = chore.NeedsPhoto ? Visibility.Visible : Visibility.Collapsed;
        _example.Visibility = chore.HasExamplePhoto && !chore.NeedsPhoto
            ? Visibility.Visible : Visibility.Collapsed;
        _example.Tag = chore.Id;
        // The footer says nothing closes only in reminders-only mode, and only when the example
        // link is not using the row.
        _footer.Text = remindersOnly && _example.Visibility != Visibility.Visible
            ? GatesCopy.NothingCloses : "";
        // Reminders-only mode gives a fixed line. A chore that holds nothing says so, and
        // otherwise the line names the zone, the chore, when it is due and what it holds.
        _why.Text = remindersOnly
            ? GatesCopy.RemindersOnlyKidLine
            : (chore.Holds.Count == 0 ? GatesCopy.ReminderHoldsNothing
                : (zone == null ? "" : GatesCopy.ZoneName(zone) + " · ")
                  + GatesCopy.TileChoreWhy(chore.Title,
                        GatesCopy.ChoreWhen(chore, snapshot.ServerTime, timezone),
                        chore.Holds));
        _requestPanel.Visibility = Visibility.Collapsed;
        _choreTile = true;
        _hideTimer.Content = GatesCopy.HideForHalfHour;

        // The "chore/" prefix keeps a chore identity distinct from countdown identities. The pill
        // shows the title with no progress or seconds.
        _pillIdentity = "chore/" + chore.Id;
        _pillView = new PillView(chore.Title, null, false, false, null, "");
        // Hideable: Folded uses the half-hour hide time for this tile because _choreTile is set.
        ShowTile(snapshot, remindersOnly, null, true, true);
    }

    /// <summary>
    /// A null image clears the photo as well, so the panel never shows a caption without an image.
    /// </summary>
    public void SetReceivedPhoto(ChorePhotoView photo, System.Windows.Media.ImageSource image)
    {
        _receivedPhoto = image == null ? null : photo;
        _receivedPhotoImage = _receivedPhoto == null ? null : image;
        // Before EnsureWindows has run there is no panel. RestoreSharedLayout renders the stored
        // photo with the first layout.
        if (_receivedPanel == null) return; // nothing to show it on yet
        RenderReceivedPhoto();
        // Clearing the photo hides the tile only when no countdown or chore reminder is also using
        // it.
        if (_receivedPhoto == null && _lastCountdown == null && _tileChoreId == null)
            Hide();
    }

    /// <summary>
    /// Shared by SetReceivedPhoto, RestoreSharedLayout and ShowPhotoOnly. The panel's visibility
    /// follows whether a photo is stored.
    /// </summary>
    private void RenderReceivedPhoto()
    {
        _receivedImage.Source = _receivedPhotoImage;
        _receivedCaption.Text = _receivedPhoto == null
            ? ""
            : GatesCopy.PhotoReceived(_receivedPhoto.ChoreTitle, _receivedPhoto.DeviceName);
        _receivedPanel.Visibility = _receivedPhoto == null
            ? Visibility.Collapsed : Visibility.Visible;
    }

    // The received photo takes over the tile: the countdown's rows are
    // hidden and only the footer row stays.
    private void ShowPhotoOnly(DashboardSnapshot snapshot)
    {
        // Every countdown and chore row collapses, and only the header, photo panel and footer row
        // stay.
        EnsureWindows();
        foreach (var element in new UIElement[]
                 { _countRow, _barTrack, _choreTitle, _overdueText, _notePanel,
                   _actions, _choreRows, _moreChores, _photoWhere, _example,
                   _why, _requestPanel, _message })
            element.Visibility = Visibility.Collapsed;
        _footerRow.Visibility = Visibility.Visible;
        _footer.Text = "";
        _hideTimer.Content = GatesCopy.HideTimer;
        // A null identity makes Folded return false and keeps the pill out, since a photo has
        // nothing to count down.
        _pillIdentity = null;
        // The photo the user hid stays hidden, border, tile and pill included, until a photo with
        // another id arrives.
        if (_photoHidden != null && _photoHidden.Id == _receivedPhoto?.Id)
        {
            HideBorder();
            _tile?.Hide();
            _pill?.Hide();
            return;
        }
        _eyebrow.Text = _receivedPhoto == null
            ? "" : GatesCopy.PhotoSent(_receivedPhoto.SentAt, snapshot.Policy.TimeZoneIdentifier);
        SetTint("Teal");
        RenderReceivedPhoto();
        HideBorder();
        // A null pill view makes Fold record the photo as hidden instead of showing a pill.
        _pillView = null;
        ShowTile(snapshot, false, null, false, false);
    }

    /// <summary>
    /// Eyebrow, icon, count, bar and note edge all take the tint, and the bar's track takes its
    /// soft variant. Only "Teal" picks the teal track; any other tint gets the amber one.
    /// </summary>
    private void SetTint(string tint)
    {
        _eyebrow.Foreground = Paint(tint);
        _eyebrowIcon.Stroke = Paint(tint);
        _count.Foreground = Paint(tint);
        _barFill.Background = Paint(tint);
        _barTrack.Background = Paint(tint == "Teal" ? "TealSoft" : "AmberSoft");
        _notePanel.BorderBrush = Paint(tint);
    }

    // showBorder: false for a bare received photo, which has no deadline.
    // hideable: whether the tile may fold away into the pill.
    private void ShowTile(DashboardSnapshot snapshot, bool remindersOnly,
                          int? secondsRemaining = null,
                          bool showBorder = true, bool hideable = false)
    {
        // Guarded because _hideTimer is null until EnsureWindows has run.
        if (_hideTimer != null)
            _hideTimer.Visibility = Visibility.Visible;
        // Border work needs the WPF border and its edge to exist even when composition does the
        // drawing, because the edge holds the thickness and animation state.
        if (showBorder && _border != null && _borderEdge != null)
        {
            // A chore reminder gets a thinner border than a countdown.
            _borderEdge.Thickness = remindersOnly ? 4 : 8;
            // Pulsing and edge animation apply only to the WPF border, not to composition
            // overlays, and not when the appearance is off.
            SetBorderPulse(!UsingComposition && !_appearance!.IsOff &&
                WarningLadder.ShouldPulseBorder(snapshot.Policy.Ladder, secondsRemaining));
            // The ladder decides whether a border is wanted at all. An off appearance never wants
            // one.
            _borderWanted = WarningLadder.ShouldShowBorder(snapshot.Policy.Ladder)
                            && !_appearance!.IsOff;
            // While a preview runs, the preview owns the renderers, so they are not shown, hidden
            // or animated here.
            if (_previewTimer == null) _borderEdge.SetAnimating(
                !UsingComposition && _appearance!.Animates(secondsRemaining));
            // The pill style stands in for the border, so no border
            // renderer is shown for it.
            if (_appearance!.IsPill)
            {
                // Pill style never shows a border renderer. PillAsBorder then makes the pill
                // appear in its place.
                SetBorderPulse(false);
                if (_previewTimer == null) HideBorderRenderers();
            }
            else if (_borderWanted && _previewTimer == null)
                ShowBorderRenderer(remindersOnly ? 4 : 8);
            if (!_borderWanted && _previewTimer == null)
                HideBorderRenderers();
        }
        // Off hides both the pill and the tile while a countdown runs.
        if (_tile == null) return;
        // An off appearance hides pill and tile only while a countdown runs. A chore reminder
        // passes null seconds and still shows its tile.
        if (_appearance!.IsOff && secondsRemaining != null)
        {
            _pill?.Hide();
            _tile.Hide();
            return;
        }
        // Only hideable tiles with a pill view can fold.
        var folded = hideable && Folded() && _pillView != null;
        // The pill shows when it is enabled and either the tile is folded or the pill stands in
        // for a wanted border. In both cases the user must not have dismissed it for this
        // identity.
        if (_pillPreferences.Enabled
            && (folded || (PillAsBorder() && _pillView != null))
            && _hiddenPillIdentity != _pillIdentity)
        {
            // Created once on first need and reused afterwards.
            _pill ??= CreatePill();
            _pill.Show(_pillView!);
        }
        // A running preview keeps its pill.
        else if (_previewTimer == null) { _pill?.Hide(); }

        // A folded tile stays hidden and the pill takes its place.
        if (folded)
        {
            _tile.Hide();
            return;
        }

        // Placed only when it first appears: later updates keep the monitor the tile is already
        // on, even if the pointer has moved.
        if (!_tile.IsVisible)
        {
            // The screen's work area is in device pixels; convert it to
            // the window's units before placing the tile.
            new System.Windows.Interop.WindowInteropHelper(_tile).EnsureHandle();
            // The tile goes on the monitor under the pointer. Its work area comes in device
            // pixels, and TransformFromDevice converts it to window units, so at 150% scaling a
            // 1920-wide work area becomes 1280.
            var area = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Control.MousePosition)
                .WorkingArea;
            var transform = System.Windows.PresentationSource.FromVisual(_tile)
                ?.CompositionTarget?.TransformFromDevice;
            var topLeft = transform?.Transform(new System.Windows.Point(area.Left, area.Top))
                ?? new System.Windows.Point(area.Left, area.Top);
            var bottomRight = transform?.Transform(new System.Windows.Point(area.Right, area.Bottom))
                ?? new System.Windows.Point(area.Right, area.Bottom);
            _tileWorkArea = new System.Windows.Rect(topLeft, bottomRight);
            // Cap the height to the work area so the tile never overruns
            // the screen.
            _tile.MaxHeight = Math.Max(160, bottomRight.Y - topLeft.Y - 48);
            _tile.Show();
        }
        // Always re-anchor: the window's height drives its top.
        Reposition();
    }

    // A countdown tile: the count row and bar show, the chore title rows
    // do not.
    private void ShowWarningLayout()
    {
        // Restores the shared rows first, then shows the count row and bar and hides the
        // chore-only rows.
        RestoreSharedLayout();
        _countPrefix.Visibility = Visibility.Collapsed;
        _countRow.Visibility = Visibility.Visible;
        _barTrack.Visibility = Visibility.Visible;
        _choreTitle.Visibility = Visibility.Collapsed;
        _overdueText.Visibility = Visibility.Collapsed;
        _photoWhere.Visibility = Visibility.Collapsed;
    }

    // Rebuilt only when the listed chores actually change.
    private void RenderChoreRows(IReadOnlyList<ChoreOccurrence> chores, int more)
    {
        // The key joins id, date key and title per chore, then adds the hidden-count. A new date
        // for the same chore, or a change in the extra count, triggers a rebuild.
        var key = string.Join("\n", chores.Select(chore =>
            $"{chore.Id}/{chore.DateKey}/{chore.Title}")) + $"/{more}";
        if (key != _choreRowsKey)
        {
            _choreRowsKey = key;
            _choreRows.Children.Clear();
            foreach (var chore in chores)
            {
                // Each row's check button carries its chore id in Tag. CheckChoreAsync uses that
                // id to find and remove the row after a successful check.
                var check = new Button
                {
                    Style = (Style)Application.Current.Resources["WinButton"],
                    Content = GatesCopy.ChoreCheckButton,
                    Margin = new Thickness(10, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Tag = chore.Id
                };
                AutomationProperties.SetName(
                    check, GatesCopy.ChoreCheckButton + ": " + chore.Title);
                // Copied into a local so each click handler checks its own chore.
                var choreId = chore.Id;
                check.Click += async (_, _) => await CheckChoreAsync(choreId);
                var row = new DockPanel { MinHeight = 36, Margin = new Thickness(0, 0, 0, 6), LastChildFill = true };
                DockPanel.SetDock(check, Dock.Right);
                row.Children.Add(check);
                row.Children.Add(new TextBlock
                {
                    Text = chore.Title, FontSize = 14, Foreground = Paint("Ink"),
                    TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
                });
                _choreRows.Children.Add(row);
            }
            // The more-chores link's text is only set when the list is rebuilt. Its visibility is
            // set on every pass below.
            _moreChores.Content = more > 0 ? GatesCopy.MoreChores(more) : "";
        }
        // The rows can be rebuilt while a check is still in flight, so the
        // disabled state must reapply on every pass.
        foreach (var row in _choreRows.Children.OfType<DockPanel>())
            foreach (var button in row.Children.OfType<Button>())
                button.IsEnabled = !_checkingChore;
        // Rows and the more link collapse when there is nothing to show.
        _choreRows.Visibility = chores.Count == 0
            ? Visibility.Collapsed : Visibility.Visible;
        _moreChores.Visibility = more > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // Rows shared by every layout come back before each layout applies.
    private void RestoreSharedLayout()
    {
        // Earlier layouts may have collapsed these rows. The photo panel re-renders so it follows
        // the current photo state.
        _footerRow.Visibility = Visibility.Visible;
        _message.Visibility = Visibility.Visible;
        _actions.Visibility = Visibility.Visible;
        RenderReceivedPhoto();
    }

    // Chore reminders never show a countdown or offer snooze.
    private void ShowChoreLayout()
    {
        // Restores the shared rows first, then hides every countdown, snooze and list row. The
        // Done button shows here, and UpdateChoreReminder then corrects it for chores that need a
        // photo.
        RestoreSharedLayout();
        _countPrefix.Visibility = Visibility.Collapsed;
        _countRow.Visibility = Visibility.Collapsed;
        _barTrack.Visibility = Visibility.Collapsed;
        _notePanel.Visibility = Visibility.Collapsed;
        _action.Visibility = Visibility.Collapsed;
        _notifyParent.Visibility = Visibility.Collapsed;
        _choreRows.Visibility = Visibility.Collapsed;
        _moreChores.Visibility = Visibility.Collapsed;
        _choreTitle.Visibility = Visibility.Visible;
        _overdueText.Visibility = Visibility.Visible;
        _done.Visibility = Visibility.Visible;
    }

    // Bottom-right corner of the work area.
    private void Reposition()
    {
        // Anchors the window's bottom-right so the card sits 24 units in from the edges once the
        // window's 12-unit shadow margin is counted.
        if (_tile == null) return;
        // Falls back to the primary work area when the tile has not been placed yet.
        var area = _tileWorkArea ?? System.Windows.SystemParameters.WorkArea;
        const double margin = 24;
        const int clearOfPillTop = 20;
        // Example: right edge 1920 gives left 1920 − 340 − 24 − 12 = 1544. The card starts 12
        // further in and ends at 1896.
        _tile.Left = area.Right - TileWidth - margin - 12; // 24 − shadow inset
        // ActualHeight is 0 before the first layout. The window's top then starts from the bottom
        // and moves up when SizeChanged repositions it.
        var height = _tile.ActualHeight > 0 ? _tile.ActualHeight : 0;
        // Adding 20 lets the window's transparent 20-unit bottom margin hang below the anchor. The
        // top never goes above the work area's top plus 12: bottom 1040 and height 300 give 1040 −
        // 300 − 24 + 20 = 736.
        _tile.Top = Math.Max(area.Top + 12, area.Bottom - height - margin + clearOfPillTop);
    }

    /// <summary>
    /// Each countdown step is heard at most once. minutes is the rounded-up time left, and 0 marks
    /// the close itself.
    /// </summary>
    private void Announce(WarningCountdown countdown, int minutes, bool allowVoice = true,
        string? initialVoice = null, bool returning = false)
    {
        // The clock's deadline for this countdown is what the step tracker compares steps against.
        var deadline = _countdownClock.Deadline(countdown);
        // No due step means nothing to announce on this update.
        if (_warningSteps.Next(deadline, minutes, countdown.Cluster) is not { } step)
            return;
        // The receipt ties the step to this countdown identity, so the same step of a new identity
        // announces again.
        var receipt = $"{countdown.Identity}/{step.At}";
        // The receipt is recorded before the audio checks, so a step skipped while sound is off is
        // not replayed later. Sound mode without voice permission also skips. _played.Mark is only
        // reached when every earlier check passes.
        if (!_announced.Add(receipt) || _audioSettings.Mode == WarningAudioMode.None ||
            !WarningCue.ShouldPlay(step.At) ||
            _audioSettings.Mode == WarningAudioMode.Sound && !allowVoice ||
            !_played.Mark(_countdownClock.ReceiptKey(countdown), step)) return;
        // The first step may carry its own sentence; a returning countdown
        // uses its own wording.
        var detail = !returning
            ? (step.At == 15 && initialVoice != null
                ? initialVoice
                : step.Voice ?? "")
            : GatesCopy.ReturnVoice(step.At);
        // At the 15-minute step a caller-supplied sentence replaces the step's own voice line. A
        // returning countdown always uses the return wording for the step.
        _warningAudio?.Play(_audioSettings, detail);
        // The visual cue accompanies every played step.
        FlashVisibleWarning();
    }

    /// <summary>
    /// Hiding normally keeps the last countdown, so its close is still announced when it passes.
    /// </summary>
    public void Hide(bool forgetCountdown = false)
    {
        // Dropping it means Update will not announce a zero step for a countdown that will not
        // close.
        if (forgetCountdown) _lastCountdown = null; // a close that will not come is not announced later
        HideBorder();
        _tile?.Hide();
        if (_previewTimer == null) _pill?.Hide();
    }

    /// <summary>
    /// Stored only. ShowTile, Fold and CreatePill read the preferences on their next use.
    /// </summary>
    internal void ConfigurePill(PillPreferences preferences) => _pillPreferences = preferences;

    // Turning the pill off hides it; turning it on clears the identity a
    // dismissed pill was hidden for.
    internal void ApplyPillPreference()
    {
        // Disabling hides the pill at once. Enabling shows nothing until the next ShowTile or
        // Fold.
        if (!_pillPreferences.Enabled)
        {
            _pill?.Hide();
            return;
        }
        // Enabling brings back a pill the user dismissed for the current countdown.
        _hiddenPillIdentity = null;
    }

    // The pill stands in for a wanted border in pill style.
    private bool PillAsBorder() => _appearance!.IsPill && _borderWanted;

    /// <summary>
    /// Decision order: no identity never folds. Then an explicit fold, which is timed for chores
    /// and per identity otherwise. Then a reopen, which wins over everything below. Then the
    /// full-screen rule, with the timer-hidden setting as the last fallback.
    /// </summary>
    private bool Folded()
    {
        if (_pillIdentity == null) return false;
        if (_choreTile
            ? DateTimeOffset.UtcNow < _choreReminderHiddenUntil
            : _foldedIdentity == _pillIdentity)
            return true;
        if (_openedIdentity == _pillIdentity) return false;
        // An app filling the screen folds the tile automatically while the
        // pointer is hidden; once folded, it stays folded for that
        // countdown.
        if (!ForegroundScreen.AppFillsScreen())
        {
            // With no full-screen app, any earlier automatic fold is forgotten.
            _autoFoldedIdentity = null;
            return _timerHidden;
        }
        // Folding starts only once the pointer is hidden, and stays for this identity even if the
        // pointer comes back while the app still fills the screen.
        if (!ForegroundScreen.PointerShowing()) _autoFoldedIdentity = _pillIdentity;
        return _autoFoldedIdentity == _pillIdentity || _timerHidden;
    }

    // Folding hides the tile and shows the pill in its place.
    private void Fold()
    {
        // The tile always hides, even when there is no pill to show in its place.
        _tile?.Hide();
        if (_pillView == null)
        {
            // A received photo has no countdown to fold into; it stays
            // hidden until another photo arrives.
            _photoHidden = _receivedPhoto;
            return;
        }
        // A disabled or dismissed pill leaves the warning fully hidden until the next update or
        // identity.
        if (!_pillPreferences.Enabled || _hiddenPillIdentity == _pillIdentity)
            return;
        _pill ??= CreatePill();
        _pill.Show(_pillView);
    }

    /// <summary>
    /// Each pill forwards its own disable request and handles open and dismiss by updating this
    /// controller's identity state.
    /// </summary>
    private CountdownPill CreatePill()
    {
        var pill = new CountdownPill(_pillPreferences);
        pill.Disabled += (_, _) => PillDisableRequested?.Invoke(this, EventArgs.Empty);
        // Opening undoes the hide for this tile and records the reopen, so Folded keeps the tile
        // up for this identity.
        pill.Opened += (_, _) =>
        {
            if (_choreTile)
                _choreReminderHiddenUntil = DateTimeOffset.MinValue;
            else
                _foldedIdentity = null;
            _openedIdentity = _pillIdentity;
            // As the border replacement it must stay up.
            if (!PillAsBorder()) pill.Hide();
            // The tile may not exist yet if the pill was created by a preview before any update.
            if (_tile == null) return;
            _tile.Show();
            Reposition();
        };
        // A dismissed pill stays hidden for this countdown.
        pill.Hidden += (_, _) =>
        {
            // Records the dismissed identity, so ShowTile and Fold keep this pill hidden until the
            // identity changes.
            _hiddenPillIdentity = _pillIdentity;
            pill.Hide();
        };
        return pill;
    }

    /// <summary>
    /// Ends any preview so its timer cannot fire after the windows are closed, then stops
    /// animations and closes every window and overlay.
    /// </summary>
    public void Close()
    {
        EndPreview();
        SetBorderPulse(false);
        _borderEdge?.SetAnimating(false);
        _border?.Close();
        DisposeCompositionBorders();
        _tile?.Close();
        _pill?.Close();
    }

    // Stops the border's animations as well as hiding it.
    private void HideBorder()
    {
        // Cleared even during a preview, so the preview's end sees that no border is wanted.
        _borderWanted = false;
        // A running preview keeps its renderers until it ends.
        if (_previewTimer != null) return;
        SetBorderPulse(false);
        _borderEdge?.SetAnimating(false);
        HideBorderRenderers();
    }

    /// <summary>
    /// Composition is used only when enabled and not failed since the last SetCompositionEnabled.
    /// </summary>
    private bool UsingComposition => _compositionEnabled && !_compositionFailed;

    // A failed composition overlay falls back to the border window unless
    // composition was required.
    private bool ShowBorderRenderer(int thickness, BorderAppearance? previewAppearance = null,
        bool forceComposition = false)
    {
        // A preview passes its own appearance, and normal rendering uses the chosen one.
        var appearance = previewAppearance ?? _appearance!;
        // Returns false only for a forced composition that failed. Otherwise a failure falls back
        // to the WPF border window and returns true.
        if (forceComposition || UsingComposition)
        {
            try
            {
                // The replaced surface must stop animating too.
                SetBorderPulse(false);
                _borderEdge?.SetAnimating(false);
                _border?.Hide();
                var screens = System.Windows.Forms.Screen.AllScreens;
                // Overlays for monitors no longer attached are disposed. The list is copied with
                // ToArray so entries can be removed while iterating.
                foreach (var name in _compositionBorders.Keys.Except(
                             screens.Select(screen => screen.DeviceName)).ToArray())
                {
                    _compositionBorders[name].Dispose();
                    _compositionBorders.Remove(name);
                }
                // Every current monitor gets an overlay sized to its bounds, creating it on first
                // sight.
                foreach (var screen in screens)
                {
                    if (!_compositionBorders.TryGetValue(
                            screen.DeviceName, out var border))
                        _compositionBorders[screen.DeviceName] = border = new();
                    border.Show(screen.Bounds, appearance, thickness);
                }
                return true;
            }
            catch (Exception error)
            {
                // The failure flag sends later renders to the WPF window until composition is
                // re-enabled.
                _compositionFailed = true;
                DisposeCompositionBorders();
                DesktopLog.Warning("CompositionBorder",
                    "Overlay failed; using safe rendering until retried.", error);
                CompositionFailed?.Invoke(this, EventArgs.Empty);
                // A forced composition preview reports failure instead of falling back.
                if (forceComposition) return false;
            }
        }
        // The WPF path takes appearance and thickness from the arguments, refits to the virtual
        // screen in case monitors changed, and reasserts topmost after each show.
        _border ??= CreateBorder();
        _borderEdge!.Appearance = appearance;
        _borderEdge.Thickness = thickness;
        FitBorder(_border);
        if (!_border.IsVisible) _border.Show();
        KeepBorderOnTop(_border);
        return true;
    }

    private void HideBorderRenderers() { _border?.Hide(); foreach (var border in _compositionBorders.Values) border.Hide(); }

    private void DisposeCompositionBorders()
    {
        foreach (var border in _compositionBorders.Values) border.Dispose();
        _compositionBorders.Clear();
    }

    /// <summary>
    /// The edge picks up the new style at once. Tile and border visibility change only on the next
    /// update.
    /// </summary>
    public void SetAppearance(BorderAppearance appearance)
    { _appearance = appearance; if (_borderEdge != null) _borderEdge.Appearance = appearance; }

    public void Preview(BorderAppearance appearance)
    {
        // Ensures _borderEdge exists before the branches below use it.
        _border ??= CreateBorder();
        // A preview started during another preview replaces it and its timer.
        EndPreview();
        // Off previews as nothing shown: no border and no pill.
        if (appearance.IsOff) { HideBorder(); _pill?.Hide(); }
        else if (appearance.IsPill)
        {
            // Shown as the pill it really is, when the pill is enabled
            // and not dismissed for the current countdown.
            if (!_borderWanted) HideBorder();
            else HideBorderRenderers();
            // The pill preview respects a disabled pill and one dismissed for the current
            // identity. It returns early without starting the timer.
            if (!_pillPreferences.Enabled
                || (_pillIdentity != null && _hiddenPillIdentity == _pillIdentity))
                return;
            _pill ??= CreatePill();
            // Without a live countdown, a sample pill is shown: 15:00, full, 900 seconds.
            _pill.Show(_pillView ?? new PillView(
                "15:00", 1, false, false, 900,
                GatesCopy.PillPrefix(false, false)));
        }
        else
        {
            // A style preview always uses the countdown thickness of 8.
            _borderEdge!.Thickness = 8;
            _borderEdge.Appearance = appearance;
            ShowBorderRenderer(8, appearance);
            // The WPF edge animates only for an animated rainbow, and only when composition is not
            // drawing.
            _borderEdge.SetAnimating(!UsingComposition && appearance.IsRainbow &&
                                     appearance.AnimateRainbow);
        }
        // A preview always ends after a few seconds and restores the
        // chosen appearance.
        _previewTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        _previewTimer.Tick += (_, _) =>
        {
            // Clearing the timer first lets HideBorder act again, since it returns early while a
            // preview timer exists.
            EndPreview();
            _borderEdge?.SetAnimating(false);
            if (_borderEdge != null && _appearance != null)
                _borderEdge.Appearance = _appearance;
            // Leaves the border up only if the current countdown wants one.
            if (!_borderWanted) HideBorder();
            // The preview pill goes away unless a countdown or chore reminder is active.
            if (_lastCountdown == null && _tileChoreId == null)
                _pill?.Hide();
        };
        _previewTimer.Start();
    }

    // Shows the current appearance through the composition overlay for a
    // while; false when the overlay could not be created.
    public bool PreviewComposition()
    {
        // Ends any earlier preview first, then makes sure _borderEdge exists for the fallback
        // paths.
        EndPreview();
        _border ??= CreateBorder();
        // Pill and off styles have no border to show, so an animated rainbow stands in for the
        // preview.
        var visual = _appearance!.IsPill || _appearance.IsOff
            ? new BorderAppearance(BorderLook.RainbowAround, true) : _appearance;
        _compositionPreview = true;
        // Composition is forced here. A failure ends the preview and returns false instead of
        // showing the WPF window.
        if (!ShowBorderRenderer(8, visual, true)) { EndPreview(); return false; }
        // Runs for 15 seconds. EndPreview then restores the normal state.
        _previewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _previewTimer.Tick += (_, _) => EndPreview();
        _previewTimer.Start();
        return true;
    }

    private void EndPreview()
    {
        // Always stops and clears the timer. The cleanup below is needed only after a composition
        // preview.
        _previewTimer?.Stop();
        _previewTimer = null;
        if (!_compositionPreview) return;
        _compositionPreview = false;
        HideBorderRenderers();
        // Overlays made only for the preview are disposed when composition is not otherwise in
        // use.
        if (!UsingComposition) DisposeCompositionBorders();
        if (_borderEdge != null && _appearance != null)
            _borderEdge.Appearance = _appearance;
        // Reshows the border the current countdown wants, at its current thickness, unless the
        // chosen style is pill or off.
        if (_borderWanted && !_appearance!.IsPill && !_appearance.IsOff)
            ShowBorderRenderer((int)(_borderEdge?.Thickness ?? 8));
    }

    // Pulses the border's opacity while pulsing is on.
    private void SetBorderPulse(bool pulsing)
    {
        // Does nothing without an edge or when the state is already as requested, so repeated
        // updates do not restart the animation.
        if (_borderEdge == null || _borderPulsing == pulsing)
            return;
        _borderPulsing = pulsing;
        // Opacity swings from 1 to 0.35 over 1.5 seconds and back, forever. Passing null removes
        // the animation, and opacity returns to its base value.
        _borderEdge.BeginAnimation(System.Windows.UIElement.OpacityProperty, pulsing
            ? new System.Windows.Media.Animation.DoubleAnimation(1, .35, TimeSpan.FromSeconds(1.5))
              {
                  AutoReverse = true,
                  RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                  EasingFunction = new System.Windows.Media.Animation.SineEase
                  { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
              }
            : null);
    }

    /// <summary>
    /// Brushes come from application resources by key.
    /// </summary>
    private static System.Windows.Media.Brush Paint(string key)
        => (System.Windows.Media.Brush)Application.Current.Resources[key];

    private void EnsureWindows()
    {
        // The border window is created on every call if missing. The tile and its controls are
        // built only once, below.
        _border ??= CreateBorder();
        if (_tile != null) return;
        // Button styles come from application resources by key, as brushes do through Paint.
        Style StyleOf(string key) => (Style)Application.Current.Resources[key];

        _eyebrowIcon = DashboardRows.Icon("ClockIcon", "Amber", 16);
        _eyebrow = new TextBlock
        {
            FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Paint("Amber"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var eyebrowRow = new StackPanel { Orientation = Orientation.Horizontal };
        eyebrowRow.Children.Add(_eyebrowIcon);
        eyebrowRow.Children.Add(_eyebrow);
        var header = new DockPanel { LastChildFill = true };
        var appName = new TextBlock
        {
            Text = GatesCopy.AppName, FontSize = 12.5, Foreground = Paint("Muted"),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(appName, Dock.Right);
        header.Children.Add(appName);
        header.Children.Add(eyebrowRow);

        _note = new TextBlock
        {
            FontSize = 14, TextWrapping = TextWrapping.Wrap, LineHeight = 20.3,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
        _notePanel = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0), BorderBrush = Paint("Amber"),
            Padding = new Thickness(10, 1, 0, 1), Margin = new Thickness(0, 12, 0, 0),
            Visibility = Visibility.Collapsed, Child = _note
        };

        _count = new TextBlock
        {
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["DisplayFont"],
            FontSize = 32, FontWeight = FontWeights.SemiBold, Foreground = Paint("Amber")
        };
        _countSuffix = new TextBlock
        {
            FontSize = 14, Foreground = Paint("Muted"), Margin = new Thickness(10, 0, 0, 5),
            VerticalAlignment = VerticalAlignment.Bottom, TextWrapping = TextWrapping.Wrap
        };
        _countRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        _countPrefix = new TextBlock
        {
            FontSize = 16, Foreground = Paint("Muted"), Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed
        };
        _countRow.Children.Add(_countPrefix);
        _countRow.Children.Add(_count);
        _countRow.Children.Add(_countSuffix);

        _choreTitle = new TextBlock
        {
            FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed
        };
        _overdueText = new TextBlock
        {
            FontSize = 14, Foreground = Paint("Muted"), Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed
        };

        _barFill = new Border
        {
            Background = Paint("Amber"), CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left, Width = TileContentWidth
        };
        _barTrack = new Border
        {
            Background = Paint("AmberSoft"), CornerRadius = new CornerRadius(2), Height = 4,
            Width = TileContentWidth, Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, ClipToBounds = true, Child = _barFill
        };

        _requestMessage = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
        _requestMeta = new TextBlock
        {
            FontSize = 12.5, Foreground = Paint("Muted"), Margin = new Thickness(0, 3, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        var requestText = new StackPanel();
        requestText.Children.Add(_requestMessage);
        requestText.Children.Add(_requestMeta);
        _requestPanel = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0), BorderBrush = Paint("Amber"),
            Padding = new Thickness(10, 1, 0, 1), Margin = new Thickness(0, 12, 0, 0),
            Visibility = Visibility.Collapsed, Child = requestText
        };
        // Polite live regions let screen readers read out changes to the request status and
        // feedback lines without interrupting.
        AutomationProperties.SetLiveSetting(_requestMessage, AutomationLiveSetting.Polite);

        _photoWhere = new TextBlock
        {
            FontSize = 13, Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed
        };

        _action = new Button { Style = StyleOf("WinAmberButton"), Margin = new Thickness(0, 0, 8, 0) };
        _action.Click += async (_, _) => await SendActionAsync();
        _notifyParent = new Button { Style = StyleOf("WinButton"), Content = GatesCopy.NotifyParent };
        AutomationProperties.SetAutomationId(_notifyParent, "TileNotifyParent");
        // Reads _cluster when clicked, so the latest update's cluster is sent.
        _notifyParent.Click += (_, _) => NotifyParentRequested?.Invoke(this, _cluster);
        _done = new Button
        {
            Style = StyleOf("WinPrimaryButton"), Margin = new Thickness(0, 0, 8, 0),
            Visibility = Visibility.Collapsed
        };
        // Reads _tileChoreId when clicked, so the button checks whatever chore the latest update
        // set.
        _done.Click += async (_, _) => await CheckChoreAsync(_tileChoreId);
        _actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        _actions.Children.Add(_done);
        _actions.Children.Add(_action);
        _actions.Children.Add(_notifyParent);

        _choreRows = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(_choreRows, GatesCopy.TasksToCheckOff);
        _moreChores = new Button
        {
            Style = StyleOf("LinkButton"), Margin = new Thickness(0, 4, 0, 0),
            Visibility = Visibility.Collapsed
        };
        // Hides the tile before raising the event, so the checklist opens in its place.
        _moreChores.Click += (_, _) =>
        {
            Hide();
            ChecklistRequested?.Invoke(this, EventArgs.Empty);
        };

        _receivedImage = new System.Windows.Controls.Image
        {
            MaxWidth = TileContentWidth, MaxHeight = 140,
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(_receivedImage, GatesCopy.TaskPhoto);
        _receivedCaption = new TextBlock
        {
            FontSize = 12.5, Foreground = Paint("Muted"), Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        _receivedPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        _receivedPanel.Children.Add(_receivedImage);
        _receivedPanel.Children.Add(_receivedCaption);

        _example = new Button
        {
            Style = StyleOf("LinkButton"),
            Content = DashboardRows.IconText(
                "PhotoIcon", GatesCopy.ExamplePhotoKidTitle, "Teal", 15, 12.5, "Teal", 6),
            Visibility = Visibility.Collapsed,
            ToolTip = GatesCopy.ExamplePhotoInChecklist
        };
        _example.Click += (_, _) =>
        {
            Hide();
            ChecklistRequested?.Invoke(this, EventArgs.Empty);
        };

        _footer = new TextBlock
        {
            FontSize = 12.5, Foreground = Paint("Muted"),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
        };
        _hideTimer = new Button
        {
            Style = StyleOf("LinkButton"), Content = GatesCopy.HideTimer,
            Margin = new Thickness(14, 0, 0, 0)
        };
        // On a chore tile, hiding lasts 30 minutes whatever the chore. On a countdown it lasts
        // until the identity changes. Clearing the opened identity lets Folded honor the hide.
        _hideTimer.Click += (_, _) =>
        {
            if (_choreTile)
                _choreReminderHiddenUntil = DateTimeOffset.UtcNow.Add(ChoreReminderHideFor);
            else
                _foldedIdentity = _pillIdentity;
            _openedIdentity = null;
            Fold();
        };

        _why = new TextBlock
        {
            FontSize = 12.5, Foreground = Paint("Muted"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed
        };
        var whyButton = new Button
        {
            Style = StyleOf("MutedLinkButton"), Content = Vocabulary.T("copy.why"),
            Margin = new Thickness(14, 0, 0, 0)
        };
        // Toggles the explanation line. Repositioning is deferred to Loaded priority so it runs
        // after layout has measured the new height.
        whyButton.Click += (_, _) =>
        {
            _why.Visibility = _why.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                new Action(Reposition), System.Windows.Threading.DispatcherPriority.Loaded);
        };
        var footerLinks = new StackPanel { Orientation = Orientation.Horizontal };
        footerLinks.Children.Add(_hideTimer);
        footerLinks.Children.Add(whyButton);
        _footerRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        DockPanel.SetDock(footerLinks, Dock.Right);
        _footerRow.Children.Add(footerLinks);
        _footerRow.Children.Add(_example);
        _footerRow.Children.Add(_footer);

        _message = new TextBlock
        {
            Foreground = Paint("Muted"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        AutomationProperties.SetLiveSetting(_message, AutomationLiveSetting.Polite);

        // Children are added in display order, top to bottom.
        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(_notePanel);
        content.Children.Add(_countRow);
        content.Children.Add(_choreTitle);
        content.Children.Add(_overdueText);
        content.Children.Add(_barTrack);
        content.Children.Add(_requestPanel);
        content.Children.Add(_photoWhere);
        content.Children.Add(_actions);
        content.Children.Add(_choreRows);
        content.Children.Add(_moreChores);
        content.Children.Add(_receivedPanel);
        content.Children.Add(_footerRow);
        content.Children.Add(_why);
        content.Children.Add(_message);

        // The card's margins leave room for the drop shadow, which falls downward (direction 270,
        // depth 12), hence the larger bottom margin.
        var card = new Border
        {
            Margin = new Thickness(12, 4, 12, 20), Background = Paint("Paper"),
            BorderBrush = Paint("Rule"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 32, ShadowDepth = 12, Direction = 270, Opacity = 0.22,
                Color = System.Windows.Media.Color.FromRgb(23, 34, 39)
            },
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = content
            }
        };
        // 364 = the 340 card width plus the card's 12 margin on each side. Height follows content,
        // and the window never takes focus when shown.
        _tile = new Window
        {
            Title = GatesCopy.CountdownTitle,
            Width = 364,
            SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Background = System.Windows.Media.Brushes.Transparent,
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["UiFont"],
            Foreground = Paint("Ink"),
            Content = card
        };
        AutomationProperties.SetAutomationId(_tile, "Time Gates.Tile");
        // Height changes move the top, so the tile stays anchored to the bottom as rows appear.
        _tile.SizeChanged += (_, _) => Reposition();
        Reposition();
    }

    /// <summary>
    /// Covers the virtual screen with a transparent, non-activating window. MakeClickThrough also
    /// lets clicks pass through to the windows below.
    /// </summary>
    private static Window CreateBorderWindow() => new()
    {
        Left = System.Windows.SystemParameters.VirtualScreenLeft,
        Top = System.Windows.SystemParameters.VirtualScreenTop,
        Width = System.Windows.SystemParameters.VirtualScreenWidth,
        Height = System.Windows.SystemParameters.VirtualScreenHeight,
        WindowStyle = WindowStyle.None,
        AllowsTransparency = true,
        Background = System.Windows.Media.Brushes.Transparent,
        Topmost = true,
        ShowInTaskbar = false,
        ShowActivated = false,
        IsHitTestVisible = false
    };

    // Stretches the border window over the whole virtual screen, in the
    // window's own units.
    private static void FitBorder(Window border)
    {
        // The handle must exist before PresentationSource can give the device-to-window transform.
        new System.Windows.Interop.WindowInteropHelper(border).EnsureHandle();
        // Virtual screen bounds are in device pixels. With 150% scaling a 3840-wide virtual screen
        // becomes 2560 units.
        var screen = System.Windows.Forms.SystemInformation.VirtualScreen;
        var transform = System.Windows.PresentationSource.FromVisual(border)
            ?.CompositionTarget?.TransformFromDevice;
        var topLeft = transform?.Transform(new System.Windows.Point(screen.Left, screen.Top))
            ?? new System.Windows.Point(screen.Left, screen.Top);
        var bottomRight = transform?.Transform(new System.Windows.Point(screen.Right, screen.Bottom))
            ?? new System.Windows.Point(screen.Right, screen.Bottom);
        var bounds = new System.Windows.Rect(topLeft, bottomRight);
        // Skips the assignment when nothing changed, so repeated renders do not move or resize the
        // window.
        if (border.Left == bounds.Left && border.Top == bounds.Top &&
            border.Width == bounds.Width && border.Height == bounds.Height)
            return;
        border.Left = bounds.Left;
        border.Top = bounds.Top;
        border.Width = bounds.Width;
        border.Height = bounds.Height;
    }

    private static void KeepBorderOnTop(Window border)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(border).Handle;
        // HWND_TOPMOST (-1) with no size, move or activate changes only the z-order, and only once
        // the window has a handle.
        if (handle != IntPtr.Zero)
            SetWindowPos(handle, new IntPtr(-1), 0, 0, 0, 0, NoSize | NoMove | NoActivate);
    }

    private static void MakeClickThrough(Window border)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(border).Handle;
        if (handle == IntPtr.Zero)
            return;
        // ORs the new styles into the existing extended style, so styles WPF already set are kept.
        var style = GetWindowLongPtr(handle, GwlExStyle).ToInt64();
        SetWindowLongPtr(handle, GwlExStyle,
            new IntPtr(style | WsExTransparent | WsExLayered | WsExToolWindow | WsExNoActivate));
    }

    private Window CreateBorder()
    {
        var window = CreateBorderWindow();
        // The handle exists only from SourceInitialized on, so the click-through styles are
        // applied then.
        window.SourceInitialized += (_, _) => MakeClickThrough(window);
        // Replaces _borderEdge and _borderCue, so they always belong to the latest border window.
        _borderEdge = new BorderFrame { Appearance = _appearance!, Thickness = 8 };
        // Starts invisible. FlashVisibleWarning animates its opacity over the edge.
        _borderCue = new Border
        {
            BorderBrush = Paint("Amber"), BorderThickness = new Thickness(10),
            Opacity = 0, IsHitTestVisible = false
        };
        var layers = new Grid();
        layers.Children.Add(_borderEdge);
        layers.Children.Add(_borderCue);
        window.Content = layers;
        return window;
    }

    private async Task SendActionAsync()
    {
        // Refuses while a snooze is already being sent, when snooze is not offered, or before the
        // tile exists.
        if (_snapshot == null || _action == null || _message == null || _sendingAction || !_canSnooze)
            return;
        _sendingAction = true;
        _message.Text = "Sending…";
        _action.IsEnabled = false;
        try
        {
            // The daemon answers with Ok or an error text. Either way, the next Update sets the
            // button from fresh state.
            var response = await pipe.SendAsync(new { command = "snooze" });
            _message.Text = response.Ok ? GatesCopy.Snoozed : response.Error;
        }
        catch (Exception error)
        {
            _message.Text = error.Message;
        }
        finally
        {
            // Re-enables even after a success. Update disables the button again once the snoozed
            // state arrives.
            _sendingAction = false;
            _action.IsEnabled = true;
        }
    }

    private async Task CheckChoreAsync(string? choreId)
    {
        // Ignores a missing chore id and any click while another check is in flight.
        if (choreId == null || _done == null || _message == null || _checkingChore)
            return;
        _checkingChore = true;
        _message.Text = GatesCopy.SavingTask;
        // Disables the Done button and every row button, so only one check runs at a time.
        SetDonesEnabled(false);
        try
        {
            var response = await pipe.SendAsync(new { command = "checkChore", choreId });
            if (!response.Ok)
            {
                // A failed response keeps the rows and shows the daemon's error or the offline
                // line.
                _message.Text = response.Error ?? GatesCopy.ChoreOffline;
                return;
            }
            // Raised before the row is removed, with the id the daemon accepted.
            ChoreChecked?.Invoke(this, choreId);
            // Finds the row whose check button carries this chore id in Tag and removes it at
            // once, without waiting for the refresh.
            var checkedRow = _choreRows?.Children.OfType<DockPanel>().FirstOrDefault(row =>
                row.Children.OfType<Button>().Any(button => Equals(button.Tag, choreId)));
            if (checkedRow != null)
                _choreRows!.Children.Remove(checkedRow);
            _message.Text = "";
            // With no rows left, including the single-Done-button case where no rows exist, the
            // tile hides.
            if (!(_choreRows?.Children.Count > 0))
                Hide();
            // Awaited inside the try, so a refresh error also lands in the feedback line.
            if (refresh != null)
                await refresh();
        }
        catch (Exception error)
        {
            _message.Text = error.Message;
        }
        finally
        {
            // Runs on every path, so the buttons come back even after an error.
            _checkingChore = false;
            SetDonesEnabled(true);
        }
    }

    /// <summary>
    /// Covers the single Done button and each row's check button.
    /// </summary>
    private void SetDonesEnabled(bool enabled)
    {
        if (_done != null)
            _done.IsEnabled = enabled;
        var rows = _choreRows?.Children.OfType<DockPanel>() ?? Array.Empty<DockPanel>();
        foreach (var row in rows)
            foreach (var button in row.Children.OfType<Button>())
                button.IsEnabled = enabled;
    }

    // Draws the eye to whichever warning is on screen.
    private void FlashVisibleWarning()
    {
        // A visible pill flashes instead of the border. Composition overlays get no cue, since
        // only the WPF border window is checked.
        if (_pill?.IsVisible == true)
        {
            _pill.Flash();
            return;
        }
        // The cue only plays when the WPF border window is on screen.
        if (_border?.IsVisible == true && _borderCue != null)
            _borderCue.BeginAnimation(UIElement.OpacityProperty, CueAnimation());
    }

    /// <summary>
    /// A 900 ms flash that starts at 0, rises to 0.8 by 20% (180 ms) and fades back to 0.
    /// FillBehavior.Stop drops the animation afterwards, so opacity returns to its base value of 0.
    /// </summary>
    internal static DoubleAnimationUsingKeyFrames CueAnimation()
    {
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(900),
            FillBehavior = FillBehavior.Stop
        };
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromPercent(0)));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(0.8, KeyTime.FromPercent(0.2)));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1)));
        return animation;
    }
}
