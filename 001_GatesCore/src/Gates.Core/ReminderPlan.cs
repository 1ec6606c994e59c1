using System.Text.Json;

namespace Gates.Core;

/// <summary>
/// How far ahead of a chore we remind the household — and whether that applies at all for a given chore.
/// <c>startMinutes</c> is the one global default the parent sets in the app. Each chore inherits it
/// until it chooses its own; <c>chosen</c> records that the household has answered, so the app does
/// not ask again.
/// </summary>
/// <remarks>
/// A per-chore value lives in <see cref="Chores"/> and wins over the default. A missing key simply
/// means this chore has never been set apart and follows <see cref="StartMinutes"/>; an invalid value
/// in <c>chores</c> is ignored rather than rejected, so one bad key never costs the rest. Zero is a
/// legal head and means no reminders for that chore.
/// </remarks>
public sealed record ReminderPlan(
    int StartMinutes,
    IReadOnlyDictionary<string, int> Chores,
    bool Chosen = false,
    string? UpdatedAt = null)
{
    /// <summary>A fresh household: first reminder an hour out, and the app has not chosen yet.</summary>
    public static ReminderPlan Default { get; } = new(DefaultStart, new Dictionary<string, int>(), false, null);

    /// <summary>Default for a fresh household, in minutes before a chore.</summary>
    public const int DefaultStart = 60;

    /// <summary>The ladder runs down to this. The chore itself is the last reminder, not a step.</summary>
    public const int LadderLeadMinutes = 15;

    /// <summary>What the app may set <c>startMinutes</c> or a chore's head to: two hours, an hour, half an hour, a quarter, or not at all.</summary>
    public static IReadOnlyList<int> Starts { get; } = [120, DefaultStart, 30, LadderLeadMinutes, 0];

    /// <summary>The reminder rungs, from two hours down to the ladder lead.</summary>
    public static IReadOnlyList<int> Steps { get; } = [120, 60, 30, LadderLeadMinutes];

    public static bool IsStart(int minutes) => Starts.Contains(minutes);

    /// <summary>The head in force for a chore: its own choice if it has one, else the household default.</summary>
    public int StartFor(string choreId) =>
        Chores.TryGetValue(choreId, out var minutes) && IsStart(minutes)
            ? minutes
            : StartMinutes;

    /// <summary>Whether this chore has somebody's own answer rather than riding the default.</summary>
    public bool HasOwnStart(string choreId) => Chores.ContainsKey(choreId);

    /// <summary>
    /// Sets or clears one chore's own answer. A valid minute count wins; <c>null</c> (or a value the
    /// app does not ask for) drops it back to following the default.
    /// </summary>
    public ReminderPlan WithChore(string choreId, int? minutes)
    {
        // Copies the entries so this record's map is never mutated; keys compare ordinally.
        var next = new Dictionary<string, int>(Chores, StringComparer.Ordinal);
        if (minutes is { } head && IsStart(head)) next[choreId] = head;
        else next.Remove(choreId);

        // Clearing a chore also counts as an answer, so the app stops asking.
        return this with { Chores = next, Chosen = true };
    }

    /// <summary>
    /// Moves the household default to <paramref name="minutes"/> if it is a valid head. Chores with
    /// their own answer keep it.
    /// </summary>
    public ReminderPlan WithUsual(int minutes)
    {
        // An invalid value leaves the default unchanged but still marks the plan chosen.
        return this with { StartMinutes = IsStart(minutes) ? minutes : StartMinutes, Chosen = true };
    }

    /// <summary>
    /// The rungs actually used for this chore: those at or below its head, and above the ladder lead
    /// when the chore holds. An invalid or zero head gives none.
    /// </summary>
    public static IReadOnlyList<int> StepsFor(int start, bool holds)
    {
        // Zero is a valid head but means no reminders, so it yields no rungs.
        if (!IsStart(start) || start == 0) return [];

        // With head 60 and holds, the rungs are [60, 30]; without holds they are [60, 30, 15].
        // Holds leave the 15 rung to the hold ladder.
        return Steps
            .Where(minutes => minutes <= start)
            .Where(minutes => minutes > (holds ? LadderLeadMinutes : 0))
            .ToArray();
    }

    /// <summary>When each reminder will go out, given the chore's exact close.</summary>
    public static IReadOnlyList<DateTimeOffset> Times(int start, DateTimeOffset dueAt, bool holds) =>
        StepsFor(start, holds)
            .Select(minutes => dueAt.AddMinutes(-minutes))
            .ToArray();

    /// <summary>
    /// Whether the hold ladder runs for <paramref name="chore"/>: only when the chore has holds, and
    /// never under "Don't block bedtime".
    /// </summary>
    public static bool Holds(ChoreOccurrence chore, CompiledPolicy policy) =>
        !policy.DontBlock && chore.Holds.Count > 0;

    /// <summary>
    /// Only the default and valid per-chore heads are sent; chosen and updatedAt are not part of
    /// the body.
    /// </summary>
    public object Body() => new
    {
        startMinutes = StartMinutes,
        chores = Chores
            .Where(entry => IsStart(entry.Value))
            .ToDictionary(entry => entry.Key, entry => entry.Value),
    };

    public static ReminderPlan? Parse(JsonElement root)
    {
        if (!root.TryGetProperty("reminderPlan", out var plan) || plan.ValueKind != JsonValueKind.Object)
            return null;

        // A missing or unlisted default falls back to 60 rather than dropping the plan. Only a
        // missing plan object returns null.
        var start = plan.TryGetProperty("startMinutes", out var head) &&
                    head.ValueKind == JsonValueKind.Number &&
                    head.TryGetInt32(out var minutes) &&
                    IsStart(minutes)
            ? minutes
            : DefaultStart;

        var chores = new Dictionary<string, int>(StringComparer.Ordinal);
        if (plan.TryGetProperty("chores", out var list) && list.ValueKind == JsonValueKind.Object)
            foreach (var entry in list.EnumerateObject())
            {
                // Only JSON numbers count. A string such as "60" or a fraction fails and the key
                // is skipped.
                if (entry.Value.ValueKind != JsonValueKind.Number) continue;
                if (!entry.Value.TryGetInt32(out var value) || !IsStart(value)) continue;
                // Empty names and names over 100 characters are dropped, not kept.
                if (entry.Name.Length is 0 or > 100) continue;
                chores[entry.Name] = value;
            }

        // Only a literal JSON true sets chosen.
        return new ReminderPlan(
            start,
            chores,
            plan.TryGetProperty("chosen", out var chose) && chose.ValueKind == JsonValueKind.True,
            plan.TryGetProperty("updatedAt", out var at) && at.ValueKind == JsonValueKind.String
                ? at.GetString()
                : null);
    }

    /// <summary>
    /// Whether the app should still ask: a plan exists and has not been chosen, no photo devices
    /// are set up, and there are chores.
    /// </summary>
    public static bool AsksHere(DashboardSnapshot snapshot) =>
        snapshot.ReminderPlan is { } plan &&
        !plan.Chosen &&
        snapshot.PhotoDevices.Count == 0 &&
        snapshot.Chores.Count > 0;

    /// <summary>
    /// A representative chore at a given head: the next one still ahead of its own first reminder,
    /// else the next chore's occurrence tomorrow. Used where no one chore should be a special case —
    /// which rung a screen leads with, and what a card shows of one clock. Null with no chores.
    /// </summary>
    public static (ChoreOccurrence Chore, DateTimeOffset DueAt, bool Tomorrow)? PreviewChore(
        DashboardSnapshot snapshot,
        int start)
    {
        var chores = snapshot.Chores
            .Where(chore => chore.IsOutstanding && !chore.FromLastNight)
            .OrderBy(chore => chore.DueAt)
            .ToArray();

        foreach (var chore in chores)
        {
            // Steps run longest lead first, so the first time is the earliest reminder. For
            // example, head 60, due 18:00, with holds gives 17:00 and 17:30.
            var first = Times(start, chore.DueAt, Holds(chore, snapshot.Policy)).FirstOrDefault();
            // An empty ladder (zero head) gives default(DateTimeOffset), which is never after
            // server time, so every chore is skipped and the result falls through to tomorrow.
            if (first > snapshot.ServerTime) return (chore, chore.DueAt, false);
        }

        // With nothing outstanding, any chore will do, even a finished one or one from last night.
        // Its time is assumed to repeat one day later.
        var next = chores.FirstOrDefault() ?? snapshot.Chores.OrderBy(chore => chore.DueAt).FirstOrDefault();
        return next is null ? null : (next, next.DueAt.AddDays(1), true);
    }
}
