using System;
using System.Globalization;
using System.Text.Json;

namespace Gates.Core;

/// <summary>
/// What the server reported about the desktop client build (`status.clientVersions`). A client
/// below `Minimum` is blocked, one below `Recommended` is nudged without blocking. Every field
/// defaults to `0` (unknown), which `ClientUpdate.Decide` reads as "no constraint", so a server
/// that reports nothing fails open rather than locking out a possibly-current client.
/// </summary>
public sealed record ClientVersions(ulong Minimum, ulong Recommended, ulong Available = 0)
{
    /// <summary>
    /// The server sent nothing usable: every level is unknown (`0`).
    /// </summary>
    public static readonly ClientVersions None = new(0, 0);

    /// <summary>
    /// Parses a response's `status` object's `clientVersions`, returning <see cref="None"/>
    /// (fail-open) when either is absent or not an object.
    /// </summary>
    public static ClientVersions Parse(JsonElement status)
    {
        if (
            status.ValueKind != JsonValueKind.Object
            || !status.TryGetProperty("clientVersions", out var versions)
            || versions.ValueKind != JsonValueKind.Object
        )
        {
            return None;
        }

        return new ClientVersions(
            Number(versions, "minimum"),
            Number(versions, "recommended"),
            ReadAvailable(versions)
        );
    }

    // A missing, non-numeric or out-of-range value reads as `0` (unknown, fail open).
    static ulong Number(JsonElement entry, string name) =>
        entry.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetUInt64(out var n)
            ? n
            : 0;

    // Treated strictly as an upgrade suggestion: accepts a JSON number or a numeric string,
    // and an absent or malformed value quietly reads as `0` rather than surfacing as an error
    // or a phantom upgrade.
    static ulong ReadAvailable(JsonElement entry)
    {
        if (!entry.TryGetProperty("available", out var value))
        {
            return 0;
        }

        if (value.ValueKind == JsonValueKind.Number)
        {
            return value.TryGetUInt64(out var number) ? number : 0;
        }

        return value.ValueKind == JsonValueKind.String
            && ulong.TryParse(
                value.GetString(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var stringified
            )
            ? stringified
            : 0;
    }
}
