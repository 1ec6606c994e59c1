namespace Gates.Core;

/// <summary>Pending and Reopened are still to do; Done and Excused are not.</summary>
public enum ChoreState
{
    Pending,
    Done,
    Excused,
    Reopened,
}

/// <summary>The state of an <see cref="ExcuseRequest"/>; Excused is the parent's yes.</summary>
public enum ExcuseRequestState
{
    Pending,
    Declined,
    Excused,
}

/// <summary>The state of an <see cref="AccessRequest"/>.</summary>
public enum AccessRequestState
{
    Pending,
    Approved,
    Declined,
    Expired,
}

/// <summary>One chore on one day, as the dashboard carries it.</summary>
public sealed record ChoreOccurrence(string Id, string Title, DateTimeOffset DueAt)
{
    public ChoreState State { get; init; }

    /// <summary>The zone it is due before; <c>""</c> when it is due at a time.</summary>
    public string Zone { get; init; } = "";

    /// <summary>The occurrence's day (<c>yyyy-MM-dd</c>); null means the snapshot's day.</summary>
    public string? DateKey { get; init; }

    public bool FromLastNight { get; init; }

    public DateTimeOffset? OverdueSince { get; init; }

    public bool NeedsPhoto { get; init; }

    /// <summary>The groups this chore holds while overdue.</summary>
    public IReadOnlyList<string> Holds { get; init; } = [];

    public DateTimeOffset? DoneAt { get; init; }

    public DateTimeOffset? ReopenedAt { get; init; }

    public string? ReopenNote { get; init; }

    /// <summary>Sent by a parent; <see cref="SentBy"/> names them (may be empty).</summary>
    public bool Sent { get; init; }

    public string SentBy { get; init; } = "";

    public bool HasExamplePhoto { get; init; }

    public ChoreCommitment? Commitment { get; init; }

    /// <summary>A photo was sent and the parent has not looked yet.</summary>
    public bool AwaitingLook { get; init; }

    /// <summary>The kid's own task.</summary>
    public bool AddedByKid { get; init; }

    public bool IsDueForReminder { get; init; }

    /// <summary>Still to do: pending or reopened.</summary>
    public bool IsOutstanding => State is ChoreState.Pending or ChoreState.Reopened;

    /// <summary>Still to do and past due.</summary>
    public bool IsOverdue(DateTimeOffset now) => IsOutstanding && DueAt <= now;
}

/// <summary>A request for more time, as the dashboard carries it.</summary>
/// <param name="At">When it was asked.</param>
/// <param name="ActivityAt">Its latest activity.</param>
public sealed record AccessRequest(AccessRequestState State, DateTimeOffset At, DateTimeOffset ExpiresAt, DateTimeOffset ActivityAt)
{
    public int? Minutes { get; init; }

    public string? Cluster { get; init; }

    /// <summary>Why an approval could not be applied (for example "Bedtime started").</summary>
    public string? UnavailableReason { get; init; }

    public string? DeclineReason { get; init; }
}

/// <summary>The latest parent sign-in for this device: the code to show and when it changes.</summary>
/// <param name="DisplayCode">The code as shown, e.g. "4 2 8 1 9 5".</param>
/// <param name="Code">The raw digits.</param>
/// <param name="NotThem">The label of the button that refuses the sign-in.</param>
public sealed record ParentSignIn(string PairingId, string Title, string Body, string DisplayCode, string Code, string NotThem, DateTimeOffset ChangesAt);
