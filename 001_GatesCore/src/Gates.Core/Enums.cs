namespace Gates.Core;

/// <summary>The tone of a <see cref="StatusBand"/>; the window chooses the colours.</summary>
public enum BandTone
{
    Open,
    Counting,
    Held,
}

/// <summary>Ordered: <see cref="LogEntry.IsError"/> is Error and above.</summary>
public enum LogSeverity
{
    Information,
    Warning,
    Error,
    Critical,
}

/// <summary>The border looks, in the order they read down the window's radio list; the names are saved.</summary>
public enum BorderLook
{
    Pill,
    RainbowAround,
    RainbowStripes,
    Amber,
    Blue,
    Purple,
    Pink,
    Green,
    White,
    Off,
}

/// <summary>Why the kid asks a parent, in the order the reasons are sent.</summary>
public enum NotifyReason
{
    Homework,
    MidMatch,
    WrongGroup,
}

/// <summary>The kind of group vocabulary a server speaks; the names are saved.</summary>
public enum GroupServerKind
{
    Legacy,
    Split,
}

/// <summary>The choices of the send-a-task bubble, in bubble order.</summary>
public enum SendTaskDueKind
{
    Now,
    BeforeZone,
    InAnHour,
}

/// <summary>How a desktop window, a browser wrapper or the service ended (<see cref="TempoEnds"/>).</summary>
public enum TempoEnd
{
    Expected,
    Closed,
    Crashed,
    Quit,
    Restart,
}
