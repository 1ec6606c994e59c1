namespace Gates.Core;

/// <summary>
/// Pure activity judgement.
/// </summary>
public static class UserPresence
{
    /// <summary>
    /// A locked session or an off screen counts as away on its own.
    /// </summary>
    public static bool IsAway(bool locked, bool screenOff) => locked || screenOff;
}
