/*
 * Keeps feature beacons in a lock-guarded list, mirrored to a JSON file after each change when a
 * path is given. Record adds a valid feature unless the same one was recorded within 30 seconds.
 * NextBatch prunes beacons past MaxAge and returns up to 50 unless sending is held back. After an
 * upload, Acknowledge removes the sent items and holds further batches for five minutes, while
 * Pause sets any other wait.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Gates.Core;

/// <summary>
/// Durable, coalesced and throttled feature beacons.
/// Repeated records of the same feature within the repeat window are kept once.
/// </summary>
public sealed class UsageBeaconQueue
{
    public const int MaximumWaiting = 200;
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(30);
    /// <summary>The wait imposed after a batch has been acknowledged.</summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromMinutes(5);

    private readonly List<UsageBeacon> _waiting = [];
    private readonly object _lock = new();
    private readonly string? _path;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Earliest time NextBatch returns items, and MinValue means no hold. It is not written to the
    /// file, so a new instance starts unheld.
    /// </summary>
    private DateTimeOffset _notBefore = DateTimeOffset.MinValue;

    public UsageBeaconQueue(string? path, Func<DateTimeOffset>? clock = null)
    {
        _path = path;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        Load();
    }

    public int Count { get { lock (_lock) return _waiting.Count; } }
    public DateTimeOffset NotBefore { get { lock (_lock) return _notBefore; } }

    public bool Record(string feature)
    {
        if (!UsageBeacons.IsValidFeature(feature)) return false;
        lock (_lock)
        {
            var now = _clock();
            // Duration makes the check symmetric, so a clock that moved backwards still counts as
            // a repeat within 30 seconds.
            if (_waiting.Any(item => item.Feature == feature && (now - item.At).Duration() < RepeatWindow)) return false;
            _waiting.Add(new(feature, now));
            // The oldest entries are dropped first: with 200 waiting, adding a 201st removes the
            // item at index 0.
            if (_waiting.Count > MaximumWaiting) _waiting.RemoveRange(0, _waiting.Count - MaximumWaiting);
            Save();
            return true;
        }
    }

    public IReadOnlyList<UsageBeacon> NextBatch()
    {
        lock (_lock)
        {
            var now = _clock();
            // Pruning runs even while held back, so expired beacons leave the file whatever the
            // throttle.
            if (_waiting.RemoveAll(item => now - item.At > UsageBeacons.MaxAge) > 0) Save();
            if (now < _notBefore) return Array.Empty<UsageBeacon>();
            return [.. _waiting.Take(UsageBeacons.MaxItemsPerRequest)];
        }
    }

    public void Acknowledge(IEnumerable<UsageBeacon> batch)
    {
        lock (_lock)
        {
            // Remove matches by record value equality and takes one matching entry per batch item;
            // items no longer waiting are ignored.
            foreach (var item in batch) _waiting.Remove(item);
            _notBefore = _clock() + MinimumInterval;
            Save();
        }
    }

    public void Pause(TimeSpan wait)
    {
        lock (_lock) _notBefore = _clock() + wait;
    }

    public void Clear()
    {
        lock (_lock)
        {
            _waiting.Clear();
            _notBefore = DateTimeOffset.MinValue;
            Save();
        }
    }

    private void Load()
    {
        if (_path is null) return;
        try
        {
            if (!File.Exists(_path)) return;
            var loaded = JsonSerializer.Deserialize<UsageBeacon[]>(File.ReadAllText(_path)) ?? [];
            // Null or invalid entries are dropped and only the newest 200 kept, the same cap
            // Record enforces.
            _waiting.AddRange(loaded.Where(item => item is not null && UsageBeacons.IsValidFeature(item.Feature)).TakeLast(MaximumWaiting));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // Beacons are advisory. An unreadable file is discarded
            // rather than stopping the queue from starting.
            try { File.Delete(_path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private void Save()
    {
        if (_path is null) return;
        try
        {
            // Writing a side file and then moving it over the target means a failed write leaves
            // the previous file in place.
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(_waiting));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
