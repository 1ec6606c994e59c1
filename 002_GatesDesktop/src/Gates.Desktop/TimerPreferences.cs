using System;
using System.IO;

namespace Gates.Desktop;

// Fail-open local visibility preference: the timer stays hidden only while one
// small local file still says so and is readable. A missing or malformed file
// never hides anything, and each save is one atomic replace.
internal static class TimerPreferences
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Gates", "hide-timer.json");

    public static bool Hidden()
    {
        try
        {
            // Anything unreadable or unparsable counts as "not hidden".
            return File.Exists(FilePath)
                && bool.TryParse(File.ReadAllText(FilePath), out var hidden)
                && hidden;
        }
        catch (System.IO.IOException) { return false; }            // fail open: locked or damaged
        catch (System.UnauthorizedAccessException) { return false; }
    }

    public static void Save(bool hidden)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writing a temp file and then moving it over the target means a reader sees either the
        // old or the new value. IO errors here propagate to the caller.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, hidden ? "true" : "false");
        File.Move(temp, FilePath, overwrite: true);
    }
}
