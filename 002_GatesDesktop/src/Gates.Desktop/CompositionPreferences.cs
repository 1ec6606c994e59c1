namespace Gates.Desktop;

/// The one user preference that survives a restart: whether the composition border is drawn.
/// A local setting, written atomically so a torn write cannot read back as a toggle. On by default.
static class CompositionPreferences
{
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Gates", "composition-border.json");

    public static bool Enabled()
    {
        // The not-found catches must stay before IOException, which they derive from, or a missing
        // file would read as off.
        try { return Parse(File.ReadAllText(FilePath)); }
        catch (FileNotFoundException) { return true; }     // never chosen → on
        catch (DirectoryNotFoundException) { return true; }
        catch (IOException) { return false; }              // unreadable → off
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Null means on; text bool.TryParse rejects means off.
    /// </summary>
    internal static bool Parse(string? saved) => saved is null || bool.TryParse(saved, out var enabled) && enabled;

    public static void Save(bool enabled)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, enabled ? "true" : "false");
        // The rename replaces the file whole, so a reader sees the old value or the new one.
        File.Move(tmp, FilePath, overwrite: true);
    }
}
