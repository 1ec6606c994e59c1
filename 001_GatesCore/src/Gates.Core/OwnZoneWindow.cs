namespace Gates.Core;

/// <summary>What the kid chose for an own-plan window (wire <c>choice</c>).</summary>
public enum OwnChoice
{
    Quiet,
    Remind,
    Cover,
}

/// <summary>One zone of the kid's own plan on one day.</summary>
public sealed record OwnZoneWindow(
    string ZoneId,
    string ZoneName,
    string DateKey,
    DateTimeOffset Start,
    DateTimeOffset End,
    OwnChoice Choice,
    DateTimeOffset? ReminderAt,
    DateTimeOffset? CoverAt)
{
    /// <summary>zone/day: keys the kept-going, done and reminded sets.</summary>
    public string Key => ZoneId + "/" + DateKey;

    public bool Contains(DateTimeOffset now) => Start <= now && now < End;
}
