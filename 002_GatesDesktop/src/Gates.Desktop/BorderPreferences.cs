/*
 * Reads and writes the border appearance as text in a per-user file under the local application
 * data folder, with BorderAppearance doing the parsing and serializing.
 */
using System.IO;
using Gates.Core;

namespace Gates.Desktop;

internal static class BorderPreferences
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gates", "border.json");

    public static BorderAppearance Load()
    {
        try
        {
            // A missing file passes null to Parse. I/O and access errors fall back to the default,
            // and any other exception propagates.
            return BorderAppearance.Parse(File.Exists(FilePath) ? File.ReadAllText(FilePath) : null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return BorderAppearance.Default;
        }
    }

    public static void Save(BorderAppearance appearance)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + ".tmp";
        // Writing to a temporary file first means the real file is only ever replaced by complete
        // text; failures here reach the caller.
        File.WriteAllText(temporary, appearance.Serialize());
        File.Move(temporary, FilePath, overwrite: true);
    }
}
