/*
 * Turns a heartbeat JSON reply into an immutable HeartbeatResponse. Parse reads the ledger's date
 * key and per-pool minutes, the per-date accepted minutes, the server time and the policy version.
 * Pool maps compare names case-insensitively and date maps compare them ordinally, and a section
 * that is not an object becomes an empty map rather than failing.
 */
using System.Text.Json;

namespace Gates.Core;

public sealed record HeartbeatResponse(
    string DateKey,
    IReadOnlyDictionary<string, int> MinutesUsedToday,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> AcceptedDayMinutes,
    DateTimeOffset ServerTime,
    string PolicyVersion);

/// <summary>Reads the heartbeat response document.</summary>
public static class HeartbeatProtocol
{
    public static HeartbeatResponse Parse(string json)
    {
        // Every map is built eagerly with ToDictionary, so the results stay usable after the
        // document is disposed when Parse returns.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // ledger, dateKey, acceptedDayMinutes, serverTime and policyVersion are required, and
        // GetProperty throws if one is absent; minutesUsedToday is the only optional one.
        var ledger = root.GetProperty("ledger");
        return new(
            ledger.GetProperty("dateKey").GetString()!,
            MinutesUsedToday(ledger),
            ByDate(root.GetProperty("acceptedDayMinutes")),
            CompiledPolicyParser.Date(root.GetProperty("serverTime")),
            root.GetProperty("policyVersion").GetString()!);
    }

    /// <summary>A ledger without pool totals yields an empty usage.</summary>
    public static IReadOnlyDictionary<string, int> MinutesUsedToday(JsonElement ledger) =>
        ledger.TryGetProperty("minutesUsedToday", out var value) ? ReadPools(value) : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> ByDate(JsonElement value) =>
        value.ValueKind is JsonValueKind.Object
            ? value.EnumerateObject().ToDictionary(date => date.Name, date => ReadPools(date.Value), StringComparer.Ordinal)
            : new Dictionary<string, IReadOnlyDictionary<string, int>>(StringComparer.Ordinal);

    /// <summary>
    /// Non-numeric entries are dropped. A fraction or an out-of-range number makes GetInt32 throw,
    /// and names that differ only in case, such as "Games" and "games", make ToDictionary throw.
    /// </summary>
    private static IReadOnlyDictionary<string, int> ReadPools(JsonElement value) =>
        value.ValueKind is JsonValueKind.Object
            ? value.EnumerateObject().Where(item => item.Value.ValueKind is JsonValueKind.Number)
                .ToDictionary(item => item.Name, item => item.Value.GetInt32(), StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
}
