using Gates.Core;

namespace Gates.Desktop;

/// For a budget countdown (an identity containing "/day/"), keeps one deadline per countdown
/// identity that can only move earlier, instead of restarting from the minutes remaining on every
/// update. Other countdowns use their own close time.
sealed class CountdownClock
{
    string? _budgetIdentity;
    DateTimeOffset _budgetEndsAt;

    public int Seconds(WarningCountdown countdown, DateTimeOffset now)
    {
        if (!countdown.Identity.Contains("/day/", StringComparison.Ordinal))
        {
            _budgetIdentity = null;
            return Remaining(countdown.ClosesAt, now);
        }

        var candidate = now.AddMinutes(countdown.MinutesRemaining);
        if (_budgetIdentity != countdown.Identity)
        {
            _budgetIdentity = countdown.Identity;
            _budgetEndsAt = candidate;
        }
        else if (candidate < _budgetEndsAt)
        {
            _budgetEndsAt = candidate;
        }
        return Remaining(_budgetEndsAt, now);
    }

    public void Reset() => _budgetIdentity = null;
    public DateTimeOffset Deadline(WarningCountdown countdown) =>
        _budgetIdentity == countdown.Identity ? _budgetEndsAt : countdown.ClosesAt;
    public string ReceiptKey(WarningCountdown countdown) =>
        countdown.Identity.Contains("/day/", StringComparison.Ordinal)
            ? countdown.Identity
            : Deadline(countdown).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
    static int Remaining(DateTimeOffset end, DateTimeOffset now) =>
        (int)Math.Ceiling(Math.Max(0, (end - now).TotalSeconds));
}
