using System.Text.Json;

namespace Gates.Core;

/// <summary>The daily controls report a kid's parent already produced today — their screen time totals by
/// family member. Absence is unknown, never zero.</summary>
/// <param name="KidId">The kid the report was collected for.</param>
/// <param name="Today">The kid's local day, <c>yyyy-MM-dd</c>, as Family Controls computed it on the Mac.</param>
/// <param name="Devices">Every family member whose device this kid uses.</param>
public sealed record ScreenTimeTotals(
    string KidId,
    string Today,
    IReadOnlyList<ScreenTimeDevice> Devices)
{
    /// <summary>Decodes one kid's daily report from the package, marking a member as this device exactly
    /// when its device identifiers include <paramref name="thisDeviceId"/>.</summary>
    /// <param name="json">The decrypted package payload.</param>
    /// <param name="kidId">The kid the report belongs to.</param>
    /// <param name="thisDeviceId">This PC's device identifier, or <c>null</c> to mark none as this device.</param>
    public static ScreenTimeTotals Parse(string json, string kidId, string? thisDeviceId)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;

        // Usage entries key by the device that reported them.
        Dictionary<string, int> usage = new(StringComparer.Ordinal);
        if (root.TryGetProperty("totals", out JsonElement totals) &&
            totals.TryGetProperty("devices", out JsonElement usageDevices))
        {
            foreach (JsonElement entry in usageDevices.EnumerateArray())
            {
                if (!entry.TryGetProperty("deviceID", out JsonElement deviceId) ||
                    deviceId.GetString() is not { } key)
                {
                    continue;
                }

                usage[key] = entry.TryGetProperty("minutes", out JsonElement minutes) && minutes.TryGetInt32(out int value)
                    ? value
                    : 0;
            }
        }

        List<ScreenTimeDevice> devices = new();
        foreach (JsonElement member in root.GetProperty("devices").EnumerateArray())
        {
            string id = member.GetProperty("id").GetString() ?? "";
            string[] deviceIds = member.TryGetProperty("deviceIDs", out JsonElement ids)
                ? ids.EnumerateArray().Select(item => item.GetString()!).ToArray()
                : [id];
            devices.Add(new ScreenTimeDevice(
                member.TryGetProperty("name", out JsonElement name) ? name.GetString() ?? "" : "",
                deviceIds.Sum(device => usage.GetValueOrDefault(device)),
                thisDeviceId is not null && deviceIds.Contains(thisDeviceId)));
        }

        return new ScreenTimeTotals(
            kidId,
            root.GetProperty("today").GetString() ?? "",
            devices);
    }
}
