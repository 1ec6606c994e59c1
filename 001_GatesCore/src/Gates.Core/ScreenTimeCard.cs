namespace Gates.Core;

/// <summary>The screen-time card's rows — this PC first, then the other family members' devices.</summary>
public static class ScreenTimeCard
{
    /// <param name="apps">Today's apps — this PC's own usage, current whatever the cache holds.</param>
    /// <param name="report">The kid's daily report the parent's Mac already produced; <c>null</c> when it
    /// hasn't arrived or doesn't read.</param>
    /// <param name="dateKey">Today's local date, <c>yyyy-MM-dd</c> — the report counts only when it was
    /// collected today.</param>
    public static IReadOnlyList<(string Name, string Amount)> Lines(
        IEnumerable<AppUsageSummary> apps, ScreenTimeTotals? report, string dateKey)
    {
        ScreenTimeDevice? thisDevice = report?.Devices.FirstOrDefault(device => device.ThisDevice);
        bool todayReport = report?.Today == dateKey;

        // Once today's report has arrived, the larger of this PC's own count and the report's stands.
        int thisMinutes = Math.Max(GatesCopy.ScreenTimeMinutes(apps), todayReport ? thisDevice?.Minutes ?? 0 : 0);

        List<(string Name, string Amount)> rows =
            [
                (thisDevice?.Name is { Length: > 0 } ? thisDevice!.Name : GatesCopy.ScreenTimePc,
                 GatesCopy.ScreenTimeAmount(thisMinutes)),
            ];
        if (todayReport)
        {
            rows.AddRange(report!.Devices
                .Where(device => !device.ThisDevice && device.Name.Length > 0)
                .Select(device => (device.Name, GatesCopy.ScreenTimeAmount(device.Minutes))));
        }

        return rows;
    }
}
