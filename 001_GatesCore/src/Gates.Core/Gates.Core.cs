/*
 * Immutable records that carry app usage totals, device moves between kids, reminders and safety
 * releases; reminders can share a bundle key, and most other fields are fixed at construction.
 */
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Runtime.Versioning;

namespace Gates.Core;

public sealed record AppUsageSummary(string Name, string Publisher, int Minutes);

public sealed record DeviceReassignment(string Id, string FromKidId, string ToKidId, DateTimeOffset At);

public sealed record DeviceReminder(
    string Id,
    string Kind,
    DateTimeOffset At,
    string DateKey,
    IReadOnlyList<string> ChoreIds,
    string Title,
    string Body)
{
    public string? BundleId { get; init; }
    public DateTimeOffset? DueAt { get; init; }
    public string? Level { get; init; }
    /// <summary>
    /// Falls back to Id when BundleId is null, so a reminder with no BundleId has a key of its own.
    /// </summary>
    public string BundleKey => BundleId ?? Id;
}

public sealed record ServerSafetyRelease(
    string Id,
    DateTimeOffset At,
    DateTimeOffset EndsAt,
    string? ParentAnswer = null);
