/*
 * Sorts Windows executables into named app groups and keeps only the launch candidates that policy
 * allows. AppClassifier merges the cluster rules by group name and drops any group that breaks its
 * checks. Classify tries the built-in names first, then filed executable names, then a fallback by
 * publisher, and otherwise returns "other". AppChoicePolicy classifies each candidate and keeps
 * those for which PolicyEvaluator reports GateReason.None.
 */
using System.Text.Json;

namespace Gates.Core;

public sealed record ClusterRule(string Cluster, IReadOnlyList<string> Executables, IReadOnlyList<string> Publishers);

public sealed record AppChoiceCandidate(int Id, string Name, string Publisher, string Executable);

public sealed record AllowedAppChoice(int Id, string Name, string Cluster);

public static class AppGroups
{
    public const string Essentials = "essentials";
    public const string Banned = "banned";
    public const string Tempo = "tempo";

    public static bool IsAlwaysOpen(string cluster) =>
        string.Equals(cluster, Essentials, StringComparison.OrdinalIgnoreCase);

    public static bool IsAlwaysShut(string cluster) =>
        string.Equals(cluster, Banned, StringComparison.OrdinalIgnoreCase);
}

public sealed class AppClassifier
{
    /// <summary>
    /// Apart from the banned group, only rules for these names survive the constructor, so a rule
    /// for "tempo" or any other name is dropped.
    /// </summary>
    private static readonly HashSet<string> NamedGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        "school",
        "play",
        "social",
        "video",
        AppGroups.Essentials,
    };

    /// <summary>
    /// Lookup is an exact file name ignoring case, so a full path such as C:\Windows\explorer.exe
    /// does not match.
    /// </summary>
    private static readonly HashSet<string> Essentials = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe",
        "Gates.Desktop.exe",
        "taskmgr.exe",
        "narrator.exe",
        "magnify.exe",
        "osk.exe",
    };

    private readonly ClusterRule[] _rules;

    public AppClassifier(IEnumerable<ClusterRule> rules)
    {
        // Rules whose names differ only in case merge into one group named with the first spelling
        // seen. For example, "Play" with [a.exe] and "play" with [A.exe, b.exe] become "Play" with
        // [a.exe, b.exe].
        _rules = rules.GroupBy(rule => rule.Cluster, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ClusterRule(
                group.Key,
                group.SelectMany(rule => rule.Executables).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                group.SelectMany(rule => rule.Publishers).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()))
            .Where(rule => AppGroups.IsAlwaysShut(rule.Cluster) ||
                (NamedGroups.Contains(rule.Cluster) && rule.Executables.Count <= 10 &&
                rule.Executables.All(executable => executable is not null &&
                    executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                    !executable.Contains('/') && !executable.Contains('\\'))))
            .Select(rule => AppGroups.IsAlwaysShut(rule.Cluster) ? rule with { Publishers = [] } : rule)
            .ToArray();
    }

    // The device is its own floor: these stay savable even if the status file is
    // missing or unreadable, so a bad policy can never strand the parent.
    public static bool IsEssential(string executable) => Essentials.Contains(executable);

    public static AppClassifier FromStatus(string statusJson)
    {
        using var document = JsonDocument.Parse(statusJson);
        return FromStatus(document.RootElement);
    }

    public static AppClassifier FromStatus(JsonElement status)
    {
        // Without a clusterMaps array the classifier has no rules, so Classify can only return
        // "tempo", "essentials" or "other".
        if (!status.TryGetProperty("clusterMaps", out var maps) || maps.ValueKind != JsonValueKind.Array)
            return new AppClassifier([]);

        // Every map must have a "cluster" property, since GetProperty throws when it is absent.
        return new AppClassifier(maps.EnumerateArray().Select(map => new ClusterRule(
            map.GetProperty("cluster").GetString()!,
            Strings(map, "windowsExecutables"),
            Strings(map, "windowsPublishers"))).ToArray());

        // A list that is missing or is not an array becomes empty rather than failing.
        static string[] Strings(JsonElement item, string name) =>
            item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
                ? value.EnumerateArray().Select(value => value.GetString()!).ToArray()
                : [];
    }

    public bool IsFiled(string executable) =>
        _rules.Any(rule => rule.Executables.Contains(executable, StringComparer.OrdinalIgnoreCase));

    // A filed executable is matched by name alone. Only one that is never filed
    // falls back to its distributor, so a group's uninstall utility cannot reach
    // through the publisher and carry the whole group with it.
    public string Classify(string executable, string publisher)
    {
        // Gates.Desktop.exe is also in Essentials, but it returns "tempo" because this check runs
        // first.
        if (string.Equals(executable, "Gates.Desktop.exe", StringComparison.OrdinalIgnoreCase))
            return "tempo";
        if (IsEssential(executable))
            return "essentials";

        // If an executable is filed under several groups, the first merged rule wins.
        var named = _rules.FirstOrDefault(rule => rule.Executables.Contains(executable, StringComparer.OrdinalIgnoreCase));
        if (named is not null)
            return named.Cluster;

        // A blank publisher skips the fallback and yields "other".
        return _rules.FirstOrDefault(rule => !string.IsNullOrWhiteSpace(publisher) && rule.Publishers.Contains(publisher, StringComparer.OrdinalIgnoreCase))
            ?.Cluster ?? "other";
    }
}

public static class AppChoicePolicy
{
    /// <summary>
    /// Candidates keep their input order. Each is evaluated with the same arguments, and only its
    /// cluster differs.
    /// </summary>
    public static IReadOnlyList<AllowedAppChoice> Allowed(
        IEnumerable<AppChoiceCandidate> candidates,
        AppClassifier classifier,
        DeviceStatus status,
        DateTimeOffset now,
        ProtectionMode protectionMode,
        CompiledPolicy policy,
        DateTimeOffset? safetyReleaseUntil = null) =>
        candidates
            .Select(candidate => new
            {
                Candidate = candidate,
                Cluster = classifier.Classify(candidate.Executable, candidate.Publisher),
            })
            .Where(item => PolicyEvaluator.Evaluate(status, item.Cluster, now, protectionMode, policy, safetyReleaseUntil).Reason == GateReason.None)
            .Select(item => new AllowedAppChoice(item.Candidate.Id, item.Candidate.Name, item.Cluster))
            .ToArray();
}
