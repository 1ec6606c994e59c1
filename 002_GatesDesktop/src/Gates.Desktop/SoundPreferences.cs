using System.Text.Json;

namespace Gates.Desktop;

// The warning audio chosen on this PC. A missing or unreadable file plays the default,
// never silence by accident, and each save is one atomic replace.
internal static class SoundPreferences
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gates", "sound.json");

    public static WarningAudioSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                && JsonSerializer.Deserialize<WarningAudioSettings>(File.ReadAllText(FilePath)) is { } saved
                && Enum.IsDefined(saved.Mode) && Enum.IsDefined(saved.Sound)
                ? saved
                : WarningAudioSettings.Default;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return WarningAudioSettings.Default;
        }
    }

    public static void Save(WarningAudioSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings));
        File.Move(temporary, FilePath, overwrite: true);
    }
}
