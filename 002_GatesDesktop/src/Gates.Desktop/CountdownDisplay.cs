namespace Gates.Desktop;

/// <summary>
/// SecondsFraction gives 60 → 1.0, 61 → 1/60, 120 → 1.0.
/// </summary>
static class CountdownDisplay
{
    /// The remaining whole seconds as m:ss, never below 0:00.
    public static string Count(int seconds)
    {
        seconds = Math.Max(0, seconds);
        // 125 gives "2:05"; minutes are not capped at 59.
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    /// The pill is a minute hand, not elapsed decoration: a full circle at each exact minute, nearly
    /// empty just after it. Zero deliberately renders as the displayed "0:00" with no fill.
    public static double SecondsFraction(int seconds) =>
        seconds <= 0 ? 0.0 : ((seconds - 1) % 60 + 1) / 60.0;
}
