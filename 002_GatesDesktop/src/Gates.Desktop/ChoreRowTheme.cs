namespace Gates.Desktop;

/// <summary>The resource keys and scale a chore row is drawn with. The gate draws its rows larger,
/// in the dark gate palette and the gate's own buttons.</summary>
sealed class ChoreRowTheme
{
    public static ChoreRowTheme Gate { get; } = new()
    {
        Scale = 1.2,
        Ink = "DarkInk",
        Muted = "DarkMuted",
        Soft = "DarkSoft",
        Rule = "DarkRule",
        Teal = "DarkTeal",
        Paper = "DarkPaper",
        QuietButton = "GateQuietButton",
        DoneButton = "GateDoneButton",
    };

    public required double Scale { get; init; }
    public required string Ink { get; init; }
    public required string Muted { get; init; }
    public required string Soft { get; init; }
    public required string Rule { get; init; }
    public required string Teal { get; init; }
    public required string Paper { get; init; }
    public required string QuietButton { get; init; }
    public required string DoneButton { get; init; }
}
