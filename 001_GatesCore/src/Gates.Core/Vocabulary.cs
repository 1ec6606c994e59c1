using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Gates.Core;

/// The copy file: every word Time Gates shows, read by a dotted path.
///
/// A path segment names a property, an index into a list, or the "id" of an
/// object inside a list (`groups.play.name`). Placeholders are written `{name}`.
public sealed class Vocabulary
{
    const string BundledResource = "Gates.Core.copy.en.json";

    static readonly Lazy<Vocabulary> _bundled = new(LoadBundled);
    static volatile Vocabulary? _current;

    readonly JsonObject _root;
    readonly CultureInfo _culture;

    Vocabulary(JsonObject root, string? tag, string? language)
    {
        _root = root;
        ETag = tag;
        _culture = CultureFor(language);
    }

    /// The copy shipped in this build.
    public static Vocabulary Bundled => _bundled.Value;

    /// The copy in use: the bundled one until the service sends a newer one.
    public static Vocabulary Current => _current ?? Bundled;

    /// How counts and times are written in the current copy's language.
    public static CultureInfo Culture => Current._culture;

    /// Which version of the copy this is; the service names its copy by the same tag.
    public string? ETag { get; }

    public static void Use(Vocabulary vocabulary) => _current = vocabulary;

    /// A copy file sent over the pipe, or null when it cannot be read.
    public static Vocabulary? TryParse(byte[] json, string? tag, string? language)
    {
        try
        {
            return JsonNode.Parse(json) is JsonObject root
                ? new Vocabulary(root, tag ?? TagOf(json), language)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// The wording at the path in the current copy, with its placeholders filled.
    public static string T(string path, params (string Name, object? Value)[] values)
    {
        var words = Current;
        return words.Fill(words.Text(path), values);
    }

    /// The wording at the path; the path itself when the copy has none.
    public string Text(string path) => TextOrNull(path) ?? path;

    public string? TextOrNull(string path) =>
        Find(path) is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// The wording at the path with its placeholders filled, or the fallback filled alike.
    public string FormatOr(string path, string fallback, params (string Name, string Value)[] values) =>
        Fill(TextOrNull(path) ?? fallback, values.Select(v => (v.Name, (object?)v.Value)).ToArray());

    /// The strings of a list; empty when the copy has none.
    public IReadOnlyList<string> List(string path) =>
        Find(path) is JsonArray list
            ? list.OfType<JsonValue>().Select(item => item.TryGetValue(out string? text) ? text : null).OfType<string>().ToList()
            : Array.Empty<string>();

    /// The ids of the objects in a list.
    public IReadOnlyList<string> Ids(string path) =>
        Find(path) is JsonArray list
            ? list.OfType<JsonObject>().Select(item => (string?)item["id"]).OfType<string>().ToList()
            : Array.Empty<string>();

    public bool Flag(string path) =>
        Find(path) is JsonValue value && value.TryGetValue(out bool flag) && flag;

    JsonNode? Find(string path)
    {
        JsonNode? node = _root;
        foreach (var segment in path.Split('.'))
        {
            node = node switch
            {
                JsonObject map => map[segment],
                JsonArray list when int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out var index) =>
                    index < list.Count ? list[index] : null,
                JsonArray list => list.OfType<JsonObject>().FirstOrDefault(item => (string?)item["id"] == segment),
                _ => null,
            };
            if (node is null) return null;
        }
        return node;
    }

    string Fill(string text, (string Name, object? Value)[] values)
    {
        foreach (var (name, value) in values)
            text = text.Replace("{" + name + "}", Convert.ToString(value, _culture) ?? "");
        return text;
    }

    static Vocabulary LoadBundled()
    {
        using var stream = typeof(Vocabulary).Assembly.GetManifestResourceStream(BundledResource)
            ?? throw new InvalidOperationException($"{BundledResource} is not embedded in Gates.Core.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return TryParse(memory.ToArray(), null, "en")
            ?? throw new InvalidOperationException($"{BundledResource} is not a copy file.");
    }

    static string TagOf(byte[] json) => Convert.ToHexStringLower(SHA256.HashData(json));

    static CultureInfo CultureFor(string? language)
    {
        try
        {
            return language is { Length: > 0 } ? CultureInfo.GetCultureInfo(language) : CultureInfo.InvariantCulture;
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }
}
