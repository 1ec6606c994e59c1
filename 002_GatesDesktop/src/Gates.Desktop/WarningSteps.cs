using System.Text.Json;
using Gates.Core;

namespace Gates.Desktop;

/// <summary>Hands out each warning step of a countdown once, in the minute it falls due. A countdown
/// first seen at 12 minutes says nothing until 10: a step is never announced late.</summary>
internal sealed class WarningStepTracker
{
    private DateTimeOffset? _deadline;
    private readonly HashSet<int> _given = [];

    public WarningStep? Next(DateTimeOffset deadline, int minutesLeft, string cluster)
    {
        if (_deadline != deadline)
        {
            _deadline = deadline;
            _given.Clear();
        }
        return _given.Add(minutesLeft) ? WarningLadder.Step(minutesLeft, cluster) : null;
    }
}

/// <summary>Whether a warning step is heard at all: only the ladder's steps that carry a sound or a
/// sentence. The others show on screen only.</summary>
internal static class WarningCue
{
    public static bool ShouldPlay(int stepMinutes) =>
        WarningLadder.Step(stepMinutes, "other") is { } step && (step.Sound is not null || step.Voice is not null);
}

/// <summary>The warning steps already heard, kept on disk so a restart in the middle of a countdown
/// does not say the same step again. Only the latest few are kept; an unreadable file forgets, and
/// a file that cannot be written never silences a warning.</summary>
internal sealed class WarningAnnouncementHistory
{
    private const int Kept = 32;
    private readonly string _path;
    private readonly List<string> _heard = [];

    public WarningAnnouncementHistory(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Gates", "warnings-heard.json");
        try
        {
            if (File.Exists(_path) && JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_path)) is { } heard)
                _heard.AddRange(heard.TakeLast(Kept));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    /// <summary>True the first time this step of this countdown is marked; false ever after.</summary>
    public bool Mark(string receiptKey, WarningStep step)
    {
        var key = $"{receiptKey}/{step.At}";
        if (_heard.Contains(key)) return false;
        _heard.Add(key);
        if (_heard.Count > Kept) _heard.RemoveRange(0, _heard.Count - Kept);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(_heard));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DesktopLog.Warning("WarningAnnouncementHistory", "Heard warnings could not be saved.", exception);
        }
        return true;
    }
}
