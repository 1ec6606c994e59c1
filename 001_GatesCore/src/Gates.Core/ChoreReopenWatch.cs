using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Gates.Core;

/// <summary>
/// Notices the instant a chore earns the gate back. A chore that reopens arrives on the
/// dashboard as a row turning outstanding again and nothing else: the gate screen prints
/// once, on entry, and the flush pass reads only the holding task — so the boy walking past
/// would find a chore already nagging him and nothing else to explain it, and the chores
/// would seem to mean something different now. This is the chore half of the session-end
/// flush, standing on the same clock: a chore earns the gate when its window closes, and
/// the window closing is exactly when the row flips back to outstanding. The question is
/// only which row flipped, and "done:" is the answer: the absence of games after a heavy
/// session reads identically, so the gate said nothing about the reopened chore.
/// </summary>
public sealed class ChoreReopenWatch
{
    /// <summary>How long a reopen marker stays news; an old-shaped snapshot never carries
    /// one. The stamp inside the marker is what stops a second cycle within the day from
    /// passing: the row id is chore plus day, so the name recurs and only the marker
    /// carries the difference.</summary>
    private static readonly TimeSpan Fresh = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Null before the first Update, so that poll reports only marked reopens, never flips.
    /// </summary>
    private Dictionary<string, bool> _outstanding;
    private readonly HashSet<string> _announced = new(StringComparer.Ordinal);

    /// <summary>The reopened chores not yet announced — once each, however many cycle
    /// polls read the marker inside the window.</summary>
    public IReadOnlyList<ChoreOccurrence> Update(IReadOnlyList<ChoreOccurrence> chores, DateTimeOffset now)
    {
        var before = _outstanding;
        var next = new Dictionary<string, bool>(StringComparer.Ordinal);
        var fresh = new List<ChoreOccurrence>();
        foreach (var chore in chores)
        {
            // Id plus day, so the same chore on another day is tracked apart.
            var key = chore.Id + "/" + chore.DateKey;
            // Done rows are kept too; a later flip needs the earlier false.
            next[key] = chore.IsOutstanding;
            if (!chore.IsOutstanding)
            {
                continue;
            }
            // A chore first seen already outstanding is not a flip.
            var reopened = before != null && before.TryGetValue(key, out var was) && !was;
            // The reopen second makes a second reopen within one day a distinct stamp.
            var stamp = chore.ReopenedAt is { } at ? key + "/" + at.ToUnixTimeSeconds() : null;
            // Markers older than 15 minutes, or already announced, are ignored.
            var marked = stamp != null && now - chore.ReopenedAt!.Value < Fresh && !_announced.Contains(stamp);
            if (reopened || marked)
            {
                if (stamp != null)
                {
                    _announced.Add(stamp);
                }
                fresh.Add(chore);
            }
        }
        _outstanding = next;
        // Clearing lets a marker still inside its window be announced again.
        if (_announced.Count > 200)
        {
            _announced.Clear();
        }
        return fresh;
    }
}
