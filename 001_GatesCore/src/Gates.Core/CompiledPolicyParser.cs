/*
 * Builds a CompiledPolicy from a policy JSON payload. Core fields are read with GetProperty and
 * throw when absent, while newer fields fall back to defaults when missing or of the wrong kind.
 * Both window lists pass through ParseWindow and are sorted by start time. Every timestamp goes
 * through Date, so all instants come back at UTC offset zero. Every array and dictionary is built
 * eagerly, so the result never reads the JsonDocument after parsing ends.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Gates.Core;

public static class CompiledPolicyParser
{
    /// <summary>
    /// The document is disposed when this returns, which is safe because the other overload
    /// materializes every collection with ToArray or ToDictionary before it returns.
    /// </summary>
    public static CompiledPolicy Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        return Parse(document.RootElement);
    }

    public static CompiledPolicy Parse(JsonElement root)
    {
        // "ladder" is required, and each "minutes" entry must be a JSON number, or GetInt32
        // throws.
        var ladder = root.GetProperty("ladder");
        return new CompiledPolicy(
            Required(root, "version"),
            Required(root, "kidID"),
            Required(root, "deviceID"),
            Date(root.GetProperty("generatedAt")),
            Required(root, "timeZoneIdentifier"),
            ParseWindows(root.GetProperty("windows")),
            new LadderSettings(
                ladder.GetProperty("minutes").EnumerateArray().Select(item => item.GetInt32()).ToArray(),
                ladder.GetProperty("voice").GetBoolean(),
                ladder.GetProperty("quietVoiceInBedtime").GetBoolean(),
                ladder.GetProperty("border").GetBoolean()),
            root.GetProperty("snoozesPerDay").GetInt32(),
            root.GetProperty("snoozeLengthMinutes").GetInt32(),
            Optional(root, "assignmentID"),
            root.TryGetProperty("dontBlock", out var dontBlock) && dontBlock.GetBoolean(),
            root.TryGetProperty("reminderWindows", out var reminders) ? ParseWindows(reminders) : null)
        {
            // Absent fields take these defaults: weekly snoozes and reset weekday are null,
            // eligibility is 60 seconds, and safety release is allowed. Blocked domains are
            // normalized, entries that normalize to null are dropped, and only the first 50 that
            // remain are kept. Non-string message or pool values are skipped. Lock screen message
            // keys compare ordinally, but pool keys ignore case.
            SnoozesPerWeek = root.TryGetProperty("snoozesPerWeek", out var weeklySnoozes)
                ? weeklySnoozes.GetInt32()
                : null,
            SnoozeResetWeekday = root.TryGetProperty("snoozeResetWeekday", out var weekday)
                ? ParseWeekday(weekday)
                : null,
            SnoozeEligibilitySeconds = root.TryGetProperty("snoozeEligibilitySeconds", out var delay)
                ? delay.GetInt32()
                : 60,
            SafetyReleaseAllowed = !root.TryGetProperty("safetyReleaseAllowed", out var safety)
                || safety.GetBoolean(),
            WebsiteControls = root.TryGetProperty("websiteControls", out var web)
                ? new WebsiteControls(
                    web.TryGetProperty("trackingEnabled", out var tracking) && tracking.GetBoolean(),
                    web.TryGetProperty("blockedDomains", out var domains)
                        ? domains.EnumerateArray()
                            .Select(item => WebsiteControls.Normalize(item.GetString()))
                            .Where(domain => domain is not null)
                            .Select(domain => domain!)
                            .Take(50)
                            .ToArray()
                        : [])
                : WebsiteControls.Disabled,
            LockScreenMessages = root.TryGetProperty("lockScreenMessages", out var messages)
                && messages.ValueKind is JsonValueKind.Object
                ? messages.EnumerateObject()
                    .Where(item => item.Value.ValueKind is JsonValueKind.String)
                    .ToDictionary(item => item.Name, item => item.Value.GetString()!, StringComparer.Ordinal)
                : new Dictionary<string, string>(),
            DayLimits = root.TryGetProperty("dayLimits", out var limits)
                && limits.ValueKind is JsonValueKind.Object
                ? ParseDayLimits(limits)
                : new Dictionary<string, IReadOnlyDictionary<string, DayLimit>>(),
            DeviceLimitPlatform = Optional(root, "deviceLimitPlatform"),
            DeviceDayLimits = root.TryGetProperty("deviceDayLimits", out var deviceLimits)
                && deviceLimits.ValueKind is JsonValueKind.Object
                ? ParseDayLimits(deviceLimits)
                : new Dictionary<string, IReadOnlyDictionary<string, DayLimit>>(),
            GroupVariant = Optional(root, "groupVariant"),
            LimitPools = root.TryGetProperty("limitPools", out var pools)
                && pools.ValueKind is JsonValueKind.Object
                ? pools.EnumerateObject()
                    .Where(item => item.Value.ValueKind is JsonValueKind.String)
                    .ToDictionary(item => item.Name, item => item.Value.GetString()!, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>()
        };
    }

    /// <summary>
    /// The outer map is keyed by date name (ordinal) and the inner map by pool name
    /// (case-insensitive), and non-object entries are skipped at both levels. "limit" is required,
    /// "added" defaults to 0, and noLimit holds only for a literal true. Two pools differing only
    /// in case under one date, such as "Games" and "games", make ToDictionary throw.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, DayLimit>> ParseDayLimits(
        JsonElement value) => value.EnumerateObject()
            .Where(date => date.Value.ValueKind is JsonValueKind.Object)
            .ToDictionary(date => date.Name,
                date => (IReadOnlyDictionary<string, DayLimit>)date.Value.EnumerateObject()
                    .Where(pool => pool.Value.ValueKind is JsonValueKind.Object)
                    .ToDictionary(pool => pool.Name, pool =>
                    {
                        var entry = pool.Value;
                        return new DayLimit(
                            entry.GetProperty("limit").GetInt32(),
                            entry.TryGetProperty("added", out var added) ? added.GetInt32() : 0,
                            entry.TryGetProperty("noLimit", out var open)
                            && open.ValueKind is JsonValueKind.True);
                    }, StringComparer.OrdinalIgnoreCase),
                StringComparer.Ordinal);

    /// <summary>
    /// Numbers pass through unchecked, so 9 is returned as 9. Only lowercase names match, so
    /// "friday" gives 5 and "Friday" throws.
    /// </summary>
    private static int ParseWeekday(JsonElement value) => value.ValueKind is JsonValueKind.Number
        ? value.GetInt32()
        : value.GetString() switch
        {
            "sunday" => 0,
            "monday" => 1,
            "tuesday" => 2,
            "wednesday" => 3,
            "thursday" => 4,
            "friday" => 5,
            "saturday" => 6,
            _ => throw new JsonException("Invalid snooze reset weekday")
        };

    /// <summary>
    /// OrderBy is stable, so windows with equal starts keep their payload order.
    /// </summary>
    private static IReadOnlyList<ScheduleWindow> ParseWindows(JsonElement value) => value
        .EnumerateArray()
        .Select(ParseWindow)
        .OrderBy(window => window.Start)
        .ToArray();

    /// <summary>
    /// An unknown or missing grantKind or grantPhase becomes null, and any gateReason other than
    /// "chores" becomes null. Any gateMode other than "checklist", including an absent one, becomes
    /// Countdown. underlyingPostures is parsed only when it is an object.
    /// </summary>
    private static ScheduleWindow ParseWindow(JsonElement item)
    {
        var postures = ParsePostures(item.GetProperty("postures"));
        return new ScheduleWindow(
            Required(item, "id"), Required(item, "zone"), Required(item, "zoneName"),
            Required(item, "templateID"), Required(item, "dateKey"), Date(item.GetProperty("start")),
            Date(item.GetProperty("end")), Date(item.GetProperty("warningStart")),
            item.GetProperty("deviceLocked").GetBoolean(), postures,
            item.GetProperty("shutClusters").EnumerateArray().Select(value => value.GetString()!).ToArray(),
            item.GetProperty("snoozeAllowed").GetBoolean())
        {
            SimpleAccessClosed = item.TryGetProperty("simpleAccessClosed", out var closed)
                && closed.ValueKind is JsonValueKind.True,
            UnderlyingPostures = item.TryGetProperty("underlyingPostures", out var underlying)
                && underlying.ValueKind is JsonValueKind.Object
                ? ParsePostures(underlying)
                : null,
            GrantId = Optional(item, "grantID"),
            GrantKind = Optional(item, "grantKind") switch
            {
                "open" => GrantKind.Open,
                "homework" => GrantKind.Homework,
                "pauseAll" => GrantKind.PauseAll,
                "switchZone" => GrantKind.SwitchZone,
                _ => null
            },
            GrantPhase = Optional(item, "grantPhase") switch
            {
                "warning" => GrantPhase.Warning,
                "effect" => GrantPhase.Effect,
                _ => null
            },
            PolicyGateReason = Optional(item, "gateReason") is "chores" ? GateReason.Chores : null,
            GateMode = Optional(item, "gateMode") is "checklist" ? GateMode.Checklist : GateMode.Countdown,
            ChoreWillHold = ParseChoreWillHold(item)
        };
    }

    /// <summary>"choreWillHold": the recurring chores able to hold the device. A payload without the field,
    /// or with no usable entries, reads as null.</summary>
    private static IReadOnlyList<string>? ParseChoreWillHold(JsonElement item)
    {
        // A missing field and a non-array value both give null, the same as an array with nothing
        // usable.
        if (!item.TryGetProperty("choreWillHold", out var value) || value.ValueKind is not JsonValueKind.Array)
        {
            return null;
        }

        // Non-strings are skipped, ChoreHold.MayHold filters the rest, and case-insensitive
        // Distinct keeps the first spelling. For example, ["dishes", "Dishes", 5] keeps only
        // "dishes", provided MayHold accepts it.
        var kinds = value.EnumerateArray()
            .Where(entry => entry.ValueKind is JsonValueKind.String)
            .Select(entry => entry.GetString()!)
            .Where(ChoreHold.MayHold)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An empty result becomes null, so callers see a single value for "no chore can hold."
        return kinds.Length > 0 ? kinds : null;
    }

    /// <summary>
    /// Any string other than "open" or "counted", and any non-string value, becomes Shut. Keys
    /// ignore case, so two cluster names differing only in case make ToDictionary throw.
    /// </summary>
    private static IReadOnlyDictionary<string, Posture> ParsePostures(JsonElement value) => value
        .EnumerateObject()
        .ToDictionary(property => property.Name, property => property.Value.ValueKind is JsonValueKind.String
            ? property.Value.GetString() switch
            {
                "open" => Posture.Open,
                "counted" => Posture.Counted,
                _ => Posture.Shut
            }
            : Posture.Shut, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A timestamp with no offset is read as UTC. One with an offset is shifted to offset zero, so
    /// 10:00+02:00 comes back as 08:00+00:00.
    /// </summary>
    internal static DateTimeOffset Date(JsonElement value) => DateTimeOffset.Parse(
        value.GetString()!,
        CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// A missing property throws from GetProperty, and a JSON null or empty string throws a
    /// JsonException naming the field.
    /// </summary>
    private static string Required(JsonElement element, string name)
    {
        var value = element.GetProperty(name).GetString();
        return value?.Length > 0 ? value : throw new JsonException($"Missing {name}");
    }

    /// <summary>
    /// An absent field and a non-string value (number, null, object) both give null, but an empty
    /// string comes back as "" rather than null.
    /// </summary>
    private static string? Optional(JsonElement element, string name) => element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String
        ? value.GetString()
        : null;
}
