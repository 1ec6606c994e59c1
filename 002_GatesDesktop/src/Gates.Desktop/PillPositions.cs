using System.Text.Json;

namespace Gates.Desktop;

/// <summary>Where this person dragged the pill over each app (by process name), kept between runs.
/// A missing or unreadable file remembers nothing; a save that cannot be written is kept for this run.</summary>
internal static class PillPositions
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gates", "pill-positions.json");

    private static Dictionary<string, PillSpot>? _saved;

    public static IReadOnlyDictionary<string, PillSpot> Saved => _saved ??= Load();

    public static void Save(string appKey, PillSpot spot)
    {
        var saved = _saved ??= Load();
        saved[appKey] = spot;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(saved));
            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DesktopLog.Warning("PillPositions", "The pill position could not be saved.", exception);
        }
    }

    private static Dictionary<string, PillSpot> Load()
    {
        try
        {
            if (File.Exists(FilePath) && PillPlacement.Parse(File.ReadAllBytes(FilePath)) is { } saved)
                return saved;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        return new Dictionary<string, PillSpot>(StringComparer.OrdinalIgnoreCase);
    }
}
