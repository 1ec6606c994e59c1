namespace Gates.Core;

/// <summary>Why a gate is shut; <see cref="None"/> is the open verdict.</summary>
public enum GateReason
{
    None,
    OutsidePolicy,
    DeviceLocked,
    GroupSchedule,
    GroupBudget,
    Chores,
    Website,
    Banned,
}

/// <summary>Whether enforcement is on; every mode other than <see cref="Active"/> opens every gate.</summary>
public enum ProtectionMode
{
    Active,
    FailedOpen,
    ScreenTimeOff,
    TestingDisabled,
    NotConfigured,
    ResetRequired,
    Unknown,
}

/// <summary>The parent's grant on a window (wire <c>grantKind</c>).</summary>
public enum GrantKind
{
    Open,
    Homework,
    PauseAll,
    SwitchZone,
    ExtendCoveringWindow,
}

/// <summary>Whether a grant is only announced or already in force (wire <c>grantPhase</c>).</summary>
public enum GrantPhase
{
    Warning,
    Effect,
}

/// <summary>How a window gates overdue chores (wire <c>gateMode</c>).</summary>
public enum GateMode
{
    Countdown,
    Checklist,
    Apps,
}

/// <summary>The state of an <see cref="Unlock"/>.</summary>
public enum UnlockState
{
    Never,
    Available,
    OpensAt,
}

/// <summary>How a group stands in a window (wire <c>"open"</c>, <c>"counted"</c>, anything else shut).
/// Counted is open but budget-limited.</summary>
public sealed record Posture(bool IsOpen, bool IsCounted)
{
    public static Posture Open { get; } = new(true, false);

    public static Posture Counted { get; } = new(true, true);

    public static Posture Shut { get; } = new(false, false);
}

/// <summary>One pool's allowance on one day (wire <c>{limit, added?, noLimit?}</c>).</summary>
/// <param name="Added">Extra minutes granted on top of the limit.</param>
/// <param name="NoLimit">Cadence held past the planning horizon: no limit applies.</param>
public sealed record DayLimit(int Limit, int Added, bool NoLimit)
{
    public int Total => Limit + Added;
}

/// <summary>PC control switched off with the testing password, and when it comes back.</summary>
/// <param name="ReturnAt">When protection returns; null when no return time is set.</param>
public sealed record PasswordScreenTimeOff(DateTimeOffset OffAt, DateTimeOffset? WarningStart, DateTimeOffset? ReturnAt)
{
    /// <summary>The countdown to <see cref="ReturnAt"/>, as the warning ladder shows one: from the warning
    /// start and in the last 15 minutes only; null otherwise.</summary>
    public WarningCountdown? Countdown(string cluster, DateTimeOffset now)
    {
        if (ReturnAt is not { } returnAt || WarningStart is { } start && now < start)
        {
            return null;
        }
        var minutes = Math.Max(0, (int)Math.Ceiling((returnAt - now).TotalMinutes));
        return minutes > WarningLadder.Minutes[0]
            ? null
            : new("passwordOff/" + returnAt.ToUnixTimeSeconds(), returnAt, cluster, minutes);
    }
}
