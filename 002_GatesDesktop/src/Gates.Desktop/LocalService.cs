using System;
using System.Collections.Generic;
using Gates.Core;
using Gates.Desktop.Testing;

namespace Gates.Desktop;

public sealed record LocalResponse(
    bool Ok,
    string? Error,
    DashboardSnapshot? Snapshot,
    GateDecision? Decision,
    bool Paired,
    DateTimeOffset? SnoozeUntil,
    PairingDisplay? Pairing,
    string? PairingQrCode,
    string? CurrentCluster,
    string? WebSignInUrl,
    bool? ServerConnected,
    ProtectionMode ProtectionMode,
    WindowsUpdateNotice? Update = null,
    IReadOnlyList<AllowedAppChoice>? AllowedApps = null,
    DateTimeOffset? SafetyReleaseUntil = null,
    int SafetyReleasesLeftToday = 0,
    /// <summary>When the device last reached the server successfully.</summary>
    DateTimeOffset? LastSyncedAt = null,
    /// <summary>The release is queued behind a Q&amp;A task rather than running
    /// yet -- the window says "starts when your task is done".</summary>
    bool SafetyReleasePending = false,
    WebsiteControls? WebsiteControls = null,
    /// <summary>Per-site usage for the bars.</summary>
    IReadOnlyList<WebsiteUsage>? WebsiteUsage = null,
    /// <summary>The companion has checked in recently, so the grown-up switches
    /// drive it; off means they stay at Always and say so.</summary>
    bool WebsiteConnected = false,
    ChorePhotoView? ChorePhoto = null,
    /// <summary>The lesson's current noun, shown in the parent window.</summary>
    string? VocabularyTag = null,
    string? Vocabulary = null,
    /// <summary>"date: event" lines for the parent's Diagnostics log.</summary>
    string? Log = null,
    /// <summary>Why the last safety release didn't happen (its app never
    /// opened) -- the parent sees it, not the owner.</summary>
    string? FailedOpenReason = null,
    /// <summary>Results for the update dot.</summary>
    WindowsUpdateCheck? UpdateCheck = null,
    /// <summary>The parent ended the open early — shown so the window doesn't
    /// restart the countdown on its next read.</summary>
    bool SafetyReleaseEndedByParent = false,
    PasswordScreenTimeOff? PasswordOff = null,
    bool OwnMode = false,
    OwnPlan? OwnPlan = null,
    /// <summary>The client-update decision this device just made.</summary>
    ClientUpdate? ClientUpdate = null)
{
    /// <summary>
    /// A missing ClientUpdate reads as false, so only an explicit below-minimum decision asks for
    /// an update.
    /// </summary>
    public bool NeedsUpdate => ClientUpdate?.IsBelowMinimum == true;

    public string? PillPositions { get; init; }

    /// <summary>An offline tap is sitting in the spool for its next healthy
    /// connection.</summary>
    public bool FeedbackQueued { get; init; }

    public string? VocabularyLanguage { get; init; }

    /// <summary>The app that would open the lockup has been filed — the
    /// locked window's allow button says it without scanning the
    /// choices list.</summary>
    public bool CurrentAppFiled { get; init; }

    /// <summary>The display theme (system/light/dark).</summary>
    public string? Appearance { get; init; }

    /// <summary>The release channel the lesson is served.</summary>
    public string? ServedChannel { get; init; }

    /// <summary>Screen time totals for the parent's Screen Time view.</summary>
    public ScreenTimeTotals? ScreenTime { get; init; }

    /// <summary>The testing relay's next command for this PC; its outcome goes back with
    /// <c>relayResult</c>.</summary>
    public RelayCommand? RelayCommand { get; init; }

    /// <summary>
    /// True when this response signs a different account in or out than the
    /// previous one: pairing was lost, the mode changed, or the device or kid
    /// differs from the last known snapshot.
    /// </summary>
    internal bool ReplacesAccount(LocalResponse? previous, DashboardSnapshot? lastKnownSnapshot = null)
    {
        // A first read, or any response after an unpaired one, never counts, so pairing from
        // scratch does not register as replacing an account.
        if (previous is null || !previous.Paired) return false;
        // Once the previous response was paired, dropping pairing or flipping OwnMode counts
        // before any snapshot is compared.
        if (!Paired || OwnMode != previous.OwnMode) return true;

        var incoming = Snapshot;
        // With no incoming snapshot there is nothing to compare, so the account is treated as
        // unchanged.
        if (incoming is null) return false;
        // A previous response without a snapshot falls back to the last known one, so one empty
        // read between two accounts still shows the switch.
        var outgoing = previous.Snapshot ?? lastKnownSnapshot;
        if (outgoing is null) return false;

        // Either id differing is enough; the same device under a different kid still counts.
        return incoming.DeviceId != outgoing.DeviceId
            || incoming.Policy.KidId != outgoing.Policy.KidId;
    }
}
