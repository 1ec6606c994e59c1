using System.IO;
using System.Text.Json;
using Gates.Core;
namespace Gates.Desktop;

/// <summary>Where one person asked to leave a pill on one monitor.</summary>
sealed record LockedPillPosition(string Monitor, PillSpot Spot);

/// <summary>The desktop's tiny per-user preferences:
///   - whether the native pill may appear at all, and
///   - where it was left, with the monitor it was left on.</summary>
internal sealed class PillPreferences
{
    private readonly string _path;

    /// <summary>Whether the native pill may appear — the cached user preference.</summary>
    public bool Enabled => _saved.Enabled;
    public LockedPillPosition? LockedPosition => _saved.LockedPosition;

    public PillPreferences(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Gates", "pill.json");
        // Defaults are pill enabled and no locked position. They remain when the file is missing
        // or unreadable.
        _saved = new Saved(Enabled: true, LockedPosition: null);
        try
        {
            if (File.Exists(_path))
            {
                Saved? saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path));
                if (saved is not null)
                {
                    // An unreasonable remembered offset (corrupt file, another
                    // version's layout) is dropped rather than restored.
                    LockedPillPosition? locked = saved.LockedPosition;
                    // A blank monitor, a missing spot or a non-finite coordinate discards only the
                    // locked position. The Enabled flag is kept.
                    if (locked is not null && (string.IsNullOrWhiteSpace(locked.Monitor)
                        || locked.Spot is null
                        || !double.IsFinite(locked.Spot.CentreX) || !double.IsFinite(locked.Spot.Top)))
                    {
                        locked = null;
                    }
                    // A surviving position is clamped before use.
                    _saved = saved with { LockedPosition = locked?.Spot is null ? null : locked with { Spot = locked.Spot.Clamped() } };
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Corrupt / unreadable preferences keep the defaults above.
        }
    }

    public void SetEnabled(bool enabled) => Save(_saved with { Enabled = enabled });

    public void SetLockedPosition(LockedPillPosition? position) =>
        Save(_saved with { LockedPosition = position });

    /// <summary>
    /// Errors are not caught here; they reach the caller. The cached value changes only after the
    /// move succeeds, so memory never runs ahead of the file.
    /// </summary>
    void Save(Saved value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value));
        File.Move(temp, _path, overwrite: true);
        _saved = value;
    }

    private Saved _saved;

    private sealed record Saved(bool Enabled = true, LockedPillPosition? LockedPosition = null);
}
