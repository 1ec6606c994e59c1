using System;
using System.Text.Json;

namespace Gates.Core;

/// <summary>
/// The other door a chore has: not the credit next to Got it, but permission
/// to have kept playing past its name, asked of a person. A request is the
/// child's typed reason, the parent holding an <c>excuse:</c> task answers it,
/// and the verdict comes back as a marker in the dashboard — the <c>done:</c>
/// write-back's shape, so the whole conversation lives in the lists
/// (<c>excuse-request.md</c>) where it is readable and survives the machine.
/// Like the nag, a request is one per chore per day: retyping cannot buy a
/// second line.
/// </summary>
public sealed record ExcuseRequest(
    string Id,
    string ChoreId,
    string Date,
    ExcuseRequestState State,
    DateTimeOffset At,
    string DeclineReason = null,
    DateTimeOffset? AnsweredAt = null);
