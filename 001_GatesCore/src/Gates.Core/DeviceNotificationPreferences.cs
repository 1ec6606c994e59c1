namespace Gates.Core;

using System.Text.Json;

/// <summary>The categories the parent has not silenced on one device.</summary>
/// <remarks>
///     Missing reads as on, so a device that has not reported its set yet does not lose a category.
/// </remarks>
public sealed record DeviceNotificationPreferences(bool Sent = true, bool BountyUpdates = true)
{
    /// <summary>What the snapshot's status section says about the device.</summary>
    public static DeviceNotificationPreferences Parse(JsonElement status)
    {
        // Filled by the out argument below; the && chain calls On only after this holds an object.
        JsonElement preferences = default;
        // Only a literal false silences a category; a missing key, null or any other value counts
        // as on.
        bool On(string key) => !preferences.TryGetProperty(key, out JsonElement value) || value.ValueKind != JsonValueKind.False;

        return status.TryGetProperty("notificationPreferences", out JsonElement section)
            && section.ValueKind == JsonValueKind.Object
            && section.TryGetProperty("preferences", out preferences)
            && preferences.ValueKind == JsonValueKind.Object
            ? new DeviceNotificationPreferences(On("sent"), On("bountyUpdates"))
            : new DeviceNotificationPreferences();
    }
}
