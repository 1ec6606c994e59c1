/*
 * Places instants on the policy timezone's clock and builds policy-zone instants from date and
 * clock strings, formatting with the invariant culture. Every method resolves the zone through
 * Find, which tries a system id, then an IANA id mapped to a Windows id, then falls back to UTC.
 */
using System.Globalization;

namespace Gates.Core;

/// <summary>
/// Converts instants onto the policy's own clock. Policy windows are clock times in the policy timezone,
/// not in the device's current timezone.
/// </summary>
public static class PolicyTime
{
    public static DateTimeOffset Convert(DateTimeOffset value, string identifier)
    {
        return TimeZoneInfo.ConvertTime(value, Find(identifier));
    }

    public static string Format(DateTimeOffset value, string identifier, string format)
    {
        return Convert(value, identifier).ToString(format, CultureInfo.InvariantCulture);
    }

    public static string Clock(DateTimeOffset value, string identifier)
    {
        return Format(value, identifier, "HH:mm");
    }

    public static string OpeningLabel(DateTimeOffset value, DateTimeOffset now, string identifier)
    {
        var opens = Convert(value, identifier);
        var current = Convert(now, identifier);
        // Dates are compared in the policy zone, so an opening past that zone's midnight gets
        // weekday, day and month, not just HH:mm.
        return opens.Date == current.Date
            ? opens.ToString("HH:mm", CultureInfo.InvariantCulture)
            : opens.ToString("ddd d MMM 'at' HH:mm", CultureInfo.InvariantCulture);
    }

    public static DateTimeOffset At(string dateKey, string clock, string identifier)
    {
        // Throws FormatException unless dateKey is yyyy-MM-dd and clock is HH:mm.
        var local = DateTime.ParseExact(dateKey + " " + clock, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        var zone = Find(identifier);
        // The offset in force at that wall-clock time is used, so daylight-saving shifts between
        // dates are honoured; the result is returned in UTC.
        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
    }

    public static string Label(DateTimeOffset value, string identifier)
    {
        return Clock(value, identifier) + " · " + identifier;
    }

    private static TimeZoneInfo Find(string identifier)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(identifier);
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.TryConvertIanaIdToWindowsId(identifier, out var windows)
                ? TimeZoneInfo.FindSystemTimeZoneById(windows)
                : TimeZoneInfo.Utc;
        }
        catch (InvalidTimeZoneException)
        {
            return TimeZoneInfo.Utc;
        }
    }
}
