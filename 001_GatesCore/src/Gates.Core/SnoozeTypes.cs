namespace Gates.Core;

/// <summary>The close a snooze pushes back; written verbatim into the snooze request as <c>closeContext</c>.</summary>
/// <param name="Kind">Only <c>"schedule"</c> is produced.</param>
public sealed record SnoozeCloseContext(string Kind, DateTimeOffset CloseAt, string WindowId, string Zone, string? Cluster);

/// <summary>One granted snooze, live while <c>At &lt;= now &lt; Until</c>.</summary>
public sealed record SnoozeUse(DateTimeOffset At, DateTimeOffset Until, SnoozeCloseContext? CloseContext = null);

/// <summary>The grant the kid has switched on.</summary>
/// <param name="SourceWindow">The window the snooze was taken from, when known.</param>
/// <param name="TargetWindow">The window that takes over at the close, when known.</param>
public sealed record ActiveSnooze(SnoozeUse Use, ScheduleWindow? SourceWindow = null, ScheduleWindow? TargetWindow = null)
{
    public DateTimeOffset Until => Use.Until;
}

/// <summary>The weekly snooze budget: the snoozes used since the last reset and how many are left.</summary>
public sealed record SnoozeWeek(IReadOnlyList<SnoozeUse> SnoozesUsed, int Remaining)
{
    /// <summary>The week as of a later instant: uses from before the latest reset (local midnight of
    /// <see cref="CompiledPolicy.SnoozeResetWeekday"/>, 0 = Sunday) dropped and the rest recounted.</summary>
    public SnoozeWeek At(DateTimeOffset now, CompiledPolicy policy)
    {
        var local = PolicyTime.Convert(now, policy.TimeZoneIdentifier);
        var days = ((int)local.DayOfWeek - (policy.SnoozeResetWeekday ?? 0) + 7) % 7;
        var reset = PolicyTime.At(local.Date.AddDays(-days).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), "00:00", policy.TimeZoneIdentifier);
        var used = SnoozesUsed.Where(use => use.At >= reset).ToArray();
        return used.Length == SnoozesUsed.Count || policy.SnoozesPerWeek is not { } perWeek
            ? this
            : new(used, Math.Max(0, perWeek - used.Length));
    }
}
