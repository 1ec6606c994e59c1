using System.Globalization;
using Gates.Core;

namespace Gates.Tests.Core;

/// <summary>One kid's Monday 3 March 2025 (UTC): a chore-gated checklist morning, free time 14:00-17:00
/// (play open; video and create counted), downtime 17:00-19:00 (device locked), a parent's pause at 19:00,
/// and Tuesday's free time.</summary>
static class PolicyFixture
{
    public const string Json = """
    {
      "version": "v7", "kidID": "kid-1", "deviceID": "pc-1", "generatedAt": "2025-03-03T00:00:00Z",
      "timeZoneIdentifier": "UTC",
      "ladder": { "minutes": [15, 10, 5, 2, 1, 0], "voice": true, "quietVoiceInBedtime": true, "border": true },
      "snoozesPerDay": 2, "snoozeLengthMinutes": 5, "snoozesPerWeek": 3, "snoozeResetWeekday": "monday",
      "windows": [
        { "id": "w1", "zone": "free", "zoneName": "Free time", "templateID": "t1", "dateKey": "2025-03-03",
          "start": "2025-03-03T15:00:00Z", "end": "2025-03-03T17:00:00Z", "warningStart": "2025-03-03T16:45:00Z",
          "deviceLocked": false, "postures": { "play": "open", "video": "counted", "create": "counted", "school": "shut", "other": 7 },
          "shutClusters": ["school", "other"], "snoozeAllowed": true },
        { "id": "w0", "zone": "school", "zoneName": "School", "templateID": "t0", "dateKey": "2025-03-03",
          "start": "2025-03-03T07:00:00Z", "end": "2025-03-03T08:00:00Z", "warningStart": "2025-03-03T07:45:00Z",
          "deviceLocked": false, "postures": { "play": "shut", "school": "open" }, "shutClusters": ["play"],
          "snoozeAllowed": false, "gateReason": "chores", "gateMode": "checklist", "choreWillHold": ["play", "school", "nope"],
          "underlyingPostures": { "play": "open", "school": "open" } },
        { "id": "w1a", "zone": "free", "zoneName": "Free time", "templateID": "t1", "dateKey": "2025-03-03",
          "start": "2025-03-03T14:00:00Z", "end": "2025-03-03T15:00:00Z", "warningStart": "2025-03-03T14:00:00Z",
          "deviceLocked": false, "postures": { "play": "open", "video": "counted", "create": "counted", "school": "shut", "other": "shut" },
          "shutClusters": ["school", "other"], "snoozeAllowed": true },
        { "id": "w2", "zone": "downtime", "zoneName": "Downtime", "templateID": "t2", "dateKey": "2025-03-03",
          "start": "2025-03-03T17:00:00Z", "end": "2025-03-03T19:00:00Z", "warningStart": "2025-03-03T18:45:00Z",
          "deviceLocked": true, "postures": {}, "shutClusters": [], "snoozeAllowed": false },
        { "id": "w4", "zone": "bedtime", "zoneName": "Bedtime", "templateID": "t4", "dateKey": "2025-03-03",
          "start": "2025-03-03T19:00:00Z", "end": "2025-03-03T21:00:00Z", "warningStart": "2025-03-03T20:45:00Z",
          "deviceLocked": true, "postures": {}, "shutClusters": [], "snoozeAllowed": false,
          "grantID": "g1", "grantKind": "pauseAll", "grantPhase": "effect", "gateReason": "other" },
        { "id": "w3", "zone": "free", "zoneName": "Free time", "templateID": "t1", "dateKey": "2025-03-04",
          "start": "2025-03-04T15:00:00Z", "end": "2025-03-04T17:00:00Z", "warningStart": "2025-03-04T16:45:00Z",
          "deviceLocked": false, "postures": { "play": "counted", "video": "counted" }, "shutClusters": [], "snoozeAllowed": false }
      ],
      "dayLimits": {
        "2025-03-03": { "video": { "limit": 30, "added": 10 }, "bad": 3 },
        "2025-03-04": { "video": { "limit": 20 }, "play": { "limit": 0, "noLimit": true } }
      },
      "deviceLimitPlatform": "windows",
      "deviceDayLimits": { "2025-03-03": { "windows": { "limit": 120 } } },
      "limitPools": { "social": "video" },
      "websiteControls": { "trackingEnabled": true, "blockedDomains": ["Games.Example.com.", "bad domain", "example.123"] },
      "lockScreenMessages": { "deviceLocked": "Lights out", "groupBudget": 7 },
      "reminderWindows": [
        { "id": "r1", "zone": "free", "zoneName": "Free time", "templateID": "t1", "dateKey": "2025-03-03",
          "start": "2025-03-03T15:00:00Z", "end": "2025-03-03T18:00:00Z", "warningStart": "2025-03-03T17:45:00Z",
          "deviceLocked": false, "postures": { "play": "open" }, "shutClusters": [], "snoozeAllowed": false }
      ]
    }
    """;

    public static CompiledPolicy Policy { get; } = CompiledPolicyParser.Parse(Json);

    /// <summary>An instant on Monday (day 3) or another day of March 2025, "HH:mm" UTC.</summary>
    public static DateTimeOffset At(string time, int day = 3) =>
        DateTimeOffset.Parse($"2025-03-{day:00}T{time}:00Z", CultureInfo.InvariantCulture);

    public static Dictionary<string, int> Used(params (string Pool, int Minutes)[] used) =>
        used.ToDictionary(item => item.Pool, item => item.Minutes, StringComparer.OrdinalIgnoreCase);

    public static DeviceStatus Status(DateTimeOffset now, params (string Pool, int Minutes)[] used) =>
        new(Policy.ActiveWindow(now), Used(used), Policy.SnoozesPerDay, 0, 0);

    public static DashboardSnapshot Snapshot(DateTimeOffset now, params ChoreOccurrence[] chores) =>
        new DashboardSnapshot("Sam", "pc-1", "2025-03-03", Policy, Status(now), Used(), [], [], now) { Chores = chores, ChoresKnown = true };

    public static ChoreOccurrence Chore(string id, string due, params string[] holds) => new(id, id, At(due)) { Holds = holds };
}
