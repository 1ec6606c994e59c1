/*
 * Rewrites JSON bodies passing between clients and group servers so each side sees its own group
 * ids, and remembers for each server origin which kind it speaks. Incoming gates a response on its
 * bytes, parses it, classifies it with Detect and stores the result through Record. It then runs
 * Read on a copy, using the kind now stored. Outgoing runs Write on a copy only for servers stored
 * as legacy. Read expands the combined group into social and video, and Write folds them back,
 * each walking the tree recursively and mutating the copy in place. Per-origin kinds sit in one
 * lock-guarded dictionary that is rewritten to an optional file on each change.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Gates.Core;

/// Translates group vocabulary between clients and servers. Clients see the
/// split social and video groups; a legacy server sees the combined
/// socialVideo group. What each server speaks is remembered per origin.
public sealed class GroupWire
{
    /// <summary>
    /// Detect falls back to this when a roles listing names neither the split ids nor the combined
    /// id.
    /// </summary>
    public const GroupServerKind DefaultKind = GroupServerKind.Legacy;
    internal const string LegacyGroup = "socialVideo";
    internal const string Social = "social";
    internal const string Video = "video";
    /// <summary>
    /// Object properties whose string value is one group id; Read turns a combined value into video
    /// alone, while Write turns either half into the combined id.
    /// </summary>
    private static readonly HashSet<string> GroupFields = new(StringComparer.Ordinal)
    {
        "cluster", "group", "currentGroup", "suggestedGroup", "foregroundCluster", "extended",
    };
    /// <summary>
    /// Properties holding arrays of group ids, rewritten only when every element is a string.
    /// </summary>
    private static readonly HashSet<string> GroupLists = new(StringComparer.Ordinal)
    {
        "holdsGroups", "choreWillHold", "shutClusters", "clusters", "heldGroups",
    };
    /// <summary>
    /// Together with Groups.All these form the key set that marks an object as a group map.
    /// </summary>
    private static readonly string[] KnownGroups =
    {
        "play", "social", "video", "socialVideo", "create", "school", "essentials", "other", "banned", "tempo",
    };
    /// <summary>
    /// An object with a string cluster and any of these keys counts as a cluster map; these arrays
    /// are what ClusterMapsInVideo merges.
    /// </summary>
    private static readonly string[] WindowsFields =
    {
        "windowsExecutables", "windowsPublishers", "windowsLaunchers",
    };

    /// <summary>
    /// Split wins when both vocabularies appear: {socialVideo, video} gives Split, {socialVideo,
    /// play} gives Legacy, {play} gives null.
    /// </summary>
    internal static GroupServerKind? KindFrom(IEnumerable<string> ids)
    {
        var known = ids.ToHashSet(StringComparer.Ordinal);
        if (known.Contains(Social) || known.Contains(Video)) return GroupServerKind.Split;
        if (known.Contains(LegacyGroup)) return GroupServerKind.Legacy;
        return null;
    }

    /// <summary>
    /// Malformed JSON yields null, which each caller treats as nothing to translate.
    /// </summary>
    private static JsonNode? Parse(byte[] body)
    {
        try
        {
            return JsonNode.Parse(body);
        }
        catch (JsonException) { return null; }
    }

    private static string? Text(JsonNode? node) => node is JsonValue value && value.GetValueKind() == JsonValueKind.String
        ? value.GetValue<string>() : null;

    /// <summary>
    /// Reparses the raw JSON text, so any JSON number spelling becomes a double.
    /// </summary>
    private static double? Number(JsonNode? node) => node is JsonValue value && value.GetValueKind() == JsonValueKind.Number
        ? double.Parse(value.ToJsonString(), CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Whole values inside the long range are written as integers, so 30.0 is written 30 while 2.5
    /// stays fractional; the bound keeps the cast within long range.
    /// </summary>
    private static JsonNode NumberNode(double value) =>
        Math.Round(value) == value && Math.Abs(value) < 9_223_372_036_854_775_000.0
            ? JsonValue.Create((long)value)! : JsonValue.Create(value)!;

    private static HashSet<string> GroupIds() => KnownGroups.Union(Groups.All).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// An empty object is never a group map, and one non-group key disqualifies it.
    /// </summary>
    private static bool IsGroupMap(JsonObject json, HashSet<string> ids) =>
        json.Count > 0 && json.All(pair => ids.Contains(pair.Key));

    /// <summary>
    /// Rewrites the array in place, so its parent keeps the same node.
    /// </summary>
    private static void Replace(JsonArray list, IEnumerable<string> ids)
    {
        var values = ids.ToList(); // The ids may be read from the list being cleared.
        list.Clear();
        foreach (var id in values) list.Add(id);
    }

    /// <summary>
    /// Mutates and returns the node it is given; callers pass a deep copy so Changed can compare
    /// against the original. For split servers only the roles-listing pruning applies.
    /// </summary>
    public static JsonNode? Read(JsonNode? json, GroupServerKind kind)
    {
        // A legacy server's combined group is shown to clients as the split
        // social and video groups.
        var legacy = kind == GroupServerKind.Legacy;
        var groupIds = GroupIds();

        // Key is the property name the node sits under, or null for array items and the root;
        // several rules below depend on it.
        void Visit(JsonNode? node, string? key)
        {
            if (node is JsonArray array)
            {
                // Cluster maps are merged before recursing, so only the surviving video map is
                // visited.
                if (legacy) ClusterMapsInVideo(array);
                foreach (var item in array) Visit(item, null);
                if (legacy && key != null && GroupLists.Contains(key))
                {
                    // Example: [play, socialVideo, video] becomes [play, social, video]; an array
                    // holding any non-string item is left alone.
                    if (array.All(item => Text(item) != null))
                        Replace(array, array.Select(Text)!
                            .SelectMany(id => id == LegacyGroup ? new[] { Social, Video } : new[] { id })
                            .Distinct());
                }

                return;
            }
            if (node is not JsonObject json) return;

            // A group listing with roles that lacks either split half is
            // dropped together with its roles.
            if (json["groups"] is JsonArray groups && json["groupRoles"] != null)
            {
                var listed = groups.OfType<JsonObject>().Select(group => Text(group["id"])).ToList();
                if (!listed.Contains(Social) || !listed.Contains(Video))
                {
                    json.Remove("groups");
                    json.Remove("groupRoles");
                }
            }

            // Keys are copied first because the loop replaces property values while walking the
            // object.
            foreach (var key2 in json.Select(pair => pair.Key).ToList())
            {
                // A single-valued field cannot hold both halves, so it gets video alone.
                if (legacy && GroupFields.Contains(key2) && Text(json[key2]) == LegacyGroup)
                    json[key2] = Video;
                else Visit(json[key2], key2);
            }
            // A limitPools object maps groups to pool names and is reworked by its parent's
            // windows step instead.
            if (!legacy || key == "limitPools") return;
            if (IsGroupMap(json, groupIds) && json.ContainsKey(LegacyGroup))
            {
                var legacyGroup = json[LegacyGroup];
                json.Remove(LegacyGroup);
                // Example: {socialVideo: 30, video: 15} becomes {video: 45}.
                if (Number(legacyGroup) is { } limit)
                    // A number under the combined id is added to video's.
                    json[Video] = NumberNode((Number(json[Video]) ?? 0) + limit);
                else
                {
                    // A pool with its own limit is kept for video alone.
                    if (!json.ContainsKey(Social) && (legacyGroup is not JsonObject legacyPool
                        || !legacyPool.ContainsKey("limit")))
                        json[Social] = legacyGroup?.DeepClone();

                    // Video takes the detached node itself rather than a copy; an existing video
                    // entry wins and the combined value is dropped.
                    if (!json.ContainsKey(Video))
                        json[Video] = legacyGroup;
                }
            }
            // Only objects with a windows array alongside limit pools or window postures qualify,
            // the same shape Detect treats as policy.
            if (json["windows"] is JsonArray windows && (json["limitPools"] is JsonObject
                    || windows.Any(window => window?["postures"] is JsonObject)))
            {
                var pools = json["limitPools"] as JsonObject ?? new JsonObject();
                // The combined group's pool, or its default pool.
                var pool = Text(pools[LegacyGroup]) ?? Groups.LimitPool(LegacyGroup);
                pools.Remove(LegacyGroup);
                // A combined group pooled under its own id now pools under video, so socialVideo:
                // socialVideo yields video: video unless video already had an entry.
                var joined = pool == LegacyGroup ? Video : pool;
                // Other groups that shared the combined pool are re-pointed to video.
                foreach (var match in pools.Where(pair => Text(pair.Value) == LegacyGroup).Select(pair => pair.Key).ToList())
                    pools[match] = Video;
                if (!pools.ContainsKey(Video)) pools[Video] = joined;

                // Social shares video's pool, and becomes null when video's entry is not a string.
                pools[Social] = Text(pools[Video]);
                // A newly built pools object is attached only here; an existing one was edited in
                // place.
                if (json["limitPools"] == null) json["limitPools"] = pools;
            }
        }

        Visit(json, null);
        return json;
    }

    /// <summary>
    /// Folds the combined-cluster maps of one array into a single video map, reusing an existing
    /// video map or else renaming the first combined one. The others hand over their windows arrays
    /// and are removed.
    /// </summary>
    private static void ClusterMapsInVideo(JsonArray entries)
    {
        var maps = entries.Where(IsClusterMap).Cast<JsonObject>().ToList();
        var legacy = maps.Where(map => Text(map["cluster"]) == LegacyGroup).ToList();
        if (legacy.Count == 0) return;
        var video = maps.FirstOrDefault(map => Text(map["cluster"]) == Video);
        if (video == null)
        {
            video = legacy[0];
            video["cluster"] = Video;
            legacy.RemoveAt(0);
        }

        foreach (var duplicate in legacy)
        {
            foreach (var field in WindowsFields.Where(duplicate.ContainsKey))
            {
                var values = video[field] as JsonArray ?? [];
                // Items are compared by JSON text, so equal entries from several maps appear once,
                // in first-seen order.
                var seen = values.Select(item => item?.ToJsonString()).ToHashSet(StringComparer.Ordinal);
                var extra = duplicate[field] as JsonArray ?? [];
                foreach (var item in extra.Where(item => seen.Add(item?.ToJsonString()))) values.Add(item?.DeepClone());
                // A freshly created array is attached only when video lacked the field.
                if (video[field] is not JsonArray) video[field] = values;
            }

            entries.Remove(duplicate);
        }
    }

    /// <summary>
    /// Non-legacy servers get the node back untouched; for legacy ones, like Read, it mutates the
    /// node it is given.
    /// </summary>
    public static JsonNode? Write(JsonNode? json, GroupServerKind kind)
    {
        if (kind != GroupServerKind.Legacy) return json;
        var groupIds = GroupIds();

        void Visit(JsonNode? node, string? key)
        {
            if (node is JsonArray array)
            {
                // Minutes are merged before recursion, while samples still carry social or video.
                if (key == "samples") MergeSamples(array);
                foreach (var item in array) Visit(item, null);
                if (key == "samples")
                {
                    // After merging, identical samples are kept once.
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    // Recursion has by now rewritten each sample's group to the combined id, so a
                    // day's social and video samples become identical when their other fields
                    // agree, and only the first stays.
                    foreach (var item in array.ToList().Where(item => !seen.Add(item?.ToJsonString() ?? "")))
                        array.Remove(item);
                }
                // Example: [social, video, play] becomes [socialVideo, play].
                if (key != null && GroupLists.Contains(key) && array.All(item => Text(item) != null))
                    Replace(array, array.Select(item => Text(item)!).Select(LegacyId).Distinct());
                return;
            }

            if (node is not JsonObject json) return;
            foreach (var key2 in json.Select(pair => pair.Key).ToList())
            {
                if (GroupFields.Contains(key2) && Text(json[key2]) is { } value)
                {
                    json[key2] = LegacyId(value);
                    continue;
                }

                Visit(json[key2], key2);
            }
            // Only group maps holding at least one half are folded.
            if (!IsGroupMap(json, groupIds) || !(json.ContainsKey(Social) || json.ContainsKey(Video))) return;
            var values = new[] { Video, Social, LegacyGroup }
                .Where(json.ContainsKey).Select(group => json[group]).ToList();
            json.Remove(Social); json.Remove(Video); json.Remove(LegacyGroup);
            // Numbers are summed, so {social: 20, video: 10} gives {socialVideo: 30}; otherwise
            // video's value wins, then social's. The list cannot be empty because the guard
            // requires a half.
            json[LegacyGroup] = values.All(part => Number(part) != null) ? NumberNode(values.Sum(part => Number(part)!.Value)) : values[0]?.DeepClone();
        }

        Visit(json, null);
        return json;
    }

    // Social and video samples of the same day each carry the day's combined
    // minutes, every group counted once.
    private static void MergeSamples(JsonArray samples)
    {
        // Samples are bucketed by dateKey text, a non-string key falling into one shared bucket;
        // within a day only the first sample of each group counts. Example: social 20, social 20
        // and video 10 on one day all become 30.
        foreach (var group in samples.OfType<JsonObject>()
            .Where(sample => sample["dateKey"] != null && Text(sample["group"]) is Social or Video).ToList()
            .GroupBy(sample => Text(sample["dateKey"]) ?? ""))
        {
            var total = group.GroupBy(sample => Text(sample["group"])).Sum(part => Number(part.First()["minutes"])!.Value);
            foreach (var sample in group) sample["minutes"] = NumberNode(total);
        }
    }

    internal static bool IsClusterMap(JsonNode? entry)
    {
        return entry is JsonObject map
            && Text(map["cluster"]) != null
            && WindowsFields.Any(map.ContainsKey);
    }

    /// <summary>
    /// Any id other than the two halves passes through unchanged.
    /// </summary>
    internal static string LegacyId(string id) => id is Social or Video ? LegacyGroup : id;

    /// <summary>
    /// Stored kinds are loaded once here; a null path keeps them in memory only.
    /// </summary>
    public GroupWire(string? path = null)
    {
        Path = path;
        kinds = Load(path);
    }

    private readonly string? Path;
    /// <summary>
    /// Maps an origin to a "kind:source" string such as "split:policy" or "legacy:vocabulary",
    /// which is also the file format.
    /// </summary>
    private readonly Dictionary<string, string> kinds;
    /// <summary>
    /// Kind, Record and their Stored lookups all take this lock, and Save runs under it.
    /// </summary>
    private readonly object mapping = new();

    /// The origin a server is identified by, the same way the proxy routes
    /// it: scheme and host, plus the port when it is not the scheme default.
    public static string Origin(Uri? uri) =>
        uri is null || !uri.IsAbsoluteUri || string.IsNullOrEmpty(uri.Host)
            ? "" : $"{uri.Scheme.ToLowerInvariant()}://{uri.Host.ToLowerInvariant()}"
            + (uri.IsDefaultPort ? "" : ":" + uri.Port);

    /// <summary>
    /// An unparseable or relative URL gives an empty origin, still usable as a key.
    /// </summary>
    public static string Origin(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Origin(uri) : "";

    /// What the server has been seen to speak, or legacy before any sight.
    public GroupServerKind Kind(string origin)
    {
        lock (mapping)
        {
            // An entry whose kind fails to parse counts as unseen.
            var stored = Stored(origin);
            return stored is ({ } kind, _) ? kind : GroupServerKind.Legacy;
        }
    }

    public GroupServerKind Kind(Uri uri) => Kind(Origin(uri));

    /// <summary>
    /// The text before the first colon is parsed case-insensitively as the kind; only a final
    /// "policy" segment marks it as from policy.
    /// </summary>
    private (GroupServerKind, bool)? Stored(string origin)
    {
        if (!kinds.TryGetValue(origin, out var value)) return null;
        var part = value.Split(':');
        if (!Enum.TryParse<GroupServerKind>(part[0], true, out var kind)) return null;
        return (kind, part[^1] == "policy");
    }

    /// Remembers what a server speaks. A classification taken from policy is
    /// never replaced by one taken from vocabulary.
    public void Record(GroupServerKind kind, bool fromPolicy, string origin)
    {
        lock (mapping)
        {
            // A policy record outlasts later vocabulary sightings, while a new policy sighting
            // replaces any record.
            if (!fromPolicy && Stored(origin) is (_, true)) return;
            var value = kind.ToString().ToLowerInvariant() + ":" + (fromPolicy ? "policy" : "vocabulary");
            // Only a real change costs a write.
            if (kinds.TryGetValue(origin, out var old) && old == value) return;
            kinds[origin] = value;
            // Saving inside the lock keeps two file writes from interleaving.
            Save();
        }
    }

    /// Classifies a document by the group ids it names. Window postures and
    /// limit pools count as policy and outrank a `groups` listing with roles.
    /// None when the document holds neither.
    public static (GroupServerKind, bool)? Detect(JsonNode? json)
    {
        // Once policy is Split it stays so, but Legacy can still be upgraded by a later windows
        // object; vocabulary takes only the first roles listing met.
        GroupServerKind? policy = null;
        GroupServerKind? vocabulary = null;
        void Visit(JsonNode? node)
        {
            if (node is JsonArray array)
            {
                foreach (var item in array) Visit(item);
                return;
            }
            if (node is not JsonObject json) return;
            if (json["windows"] is JsonArray windows)
            {
                var posture = windows.OfType<JsonObject>().SelectMany(window =>
                    (window["postures"] as JsonObject)?.Select(pair => pair.Key) ?? Array.Empty<string>()).ToList();
                // Limit pool keys count only when they sit beside the windows array.
                if (json["limitPools"] is JsonObject pools) posture.AddRange(pools.Select(pair => pair.Key));
                if (KindFrom(posture) is { } served && policy is not GroupServerKind.Split) policy = served;
            }
            // A roles listing whose ids name neither vocabulary still counts, as the default
            // legacy kind.
            if (json["groupRoles"] != null && vocabulary is null
                && json["groups"] is JsonArray groups)
                vocabulary = KindFrom(groups
                    .OfType<JsonObject>().Select(group => Text(group["id"]))
                    .OfType<string>()) ?? DefaultKind;
            foreach (var pair in json) Visit(pair.Value);
        }
        Visit(json);
        // Example: postures naming socialVideo plus a listing naming social gives (Legacy, true).
        return policy is { } native ? (native, true) : vocabulary is { } spoken ? (spoken, false) : null;
    }

    /// The exact bytes a request should carry to this server, or null when
    /// nothing in them needs changing.
    public byte[]? Outgoing(Uri uri, byte[] body)
    {
        // Only a legacy server needs the split ids rewritten; the byte gate
        // skips the parse for bodies that cannot carry them.
        if (Kind(uri) == GroupServerKind.Legacy && MayCarryGroups(body, true) && Parse(body) is { } json)
            return Changed(json, Write(json.DeepClone(), GroupServerKind.Legacy));
        return null;
    }

    /// The exact bytes the proxy should forward for this response, or null
    /// when nothing in them needs changing.
    public byte[]? Incoming(Uri uri, byte[] body)
    {
        // A body that fails the gate or the parse is neither classified nor translated.
        if (!MayCarryGroups(body, false) || Parse(body) is not { } json) return null;
        var baseUrl = Origin(uri);
        // Recording comes first so the kind this response reveals decides its own translation; a
        // body revealing nothing falls back to the stored kind.
        if (Detect(json) is (var kind, var policy)) Record(kind, policy, baseUrl);
        return Changed(json, Read(json.DeepClone(), Kind(baseUrl)));
    }

    /// Translates a saved response body for the given server. The server is
    /// not classified a second time.
    public string ReadSaved(string baseUrl, string body)
    {
        // The same byte gate as a live response applies, but Detect and Record are skipped.
        var raw = System.Text.Encoding.UTF8.GetBytes(body);
        var json = MayCarryGroups(raw, false) ? Parse(raw) : null;
        if (json == null) return body;
        var changed = Changed(json, Read(json.DeepClone(), Kind(Origin(baseUrl))));
        // The original string comes back when translation changes nothing.
        return changed == null ? body : System.Text.Encoding.UTF8.GetString(changed);
    }

    /// <summary>
    /// Re-serializing loses the original formatting, so an unchanged tree gives null and callers
    /// keep the original bytes.
    /// </summary>
    private static byte[]? Changed(JsonNode? before, JsonNode? after) =>
        after != null && !JsonNode.DeepEquals(before, after)
            ? System.Text.Encoding.UTF8.GetBytes(after.ToJsonString()) : null;

    private static bool MayCarryGroups(byte[] body, bool writing)
    {
        // Skips leading tab, line feed, carriage return and space; an empty or all-whitespace body
        // fails.
        var start = Array.FindIndex(body, value => value != 9 && value != 10 && value != 13 && value != 32);
        // Only bodies opening with "[" or "{" are worth parsing.
        if (start < 0 || body[start] is not 91 and not 123) return false;
        var text = System.Text.Encoding.UTF8.GetString(body);
        // Plain substring searches avoid a parse: outgoing bodies need a quoted split id, incoming
        // ones the combined id anywhere or a quoted postures, limitPools or groups key.
        return writing
            ? text.Contains("\"social\"", StringComparison.Ordinal)
                || text.Contains("\"video\"", StringComparison.Ordinal)
            : new[] { LegacyGroup, "\"postures\"", "\"limitPools\"", "\"groups\"" }
                .Any(marker => text.Contains(marker, StringComparison.Ordinal));
    }

    private static Dictionary<string, string> Load(string? path)
    {
        try
        {
            // A missing, unreadable or malformed file starts an empty map; a read map is rebuilt
            // with ordinal key comparison.
            if (path != null && File.Exists(path)
                && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) is { } read)
                return new Dictionary<string, string>(read, StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private void Save()
    {
        if (Path is null) return;
        // I/O and permission errors are ignored, leaving the in-memory map current for the next
        // change to write.
        try
        {
            // Writing a temporary file and moving it over the target replaces the stored map whole
            // instead of leaving it half-written.
            var temp = Path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(kinds));
            File.Move(temp, Path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
