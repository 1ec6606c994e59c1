using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Gates.Core;
namespace Gates.Desktop;

/// <summary>Which reminders the assistant has already delivered, so a restart
/// neither re-announces an old one nor forgets a recent one.</summary>
sealed class ReminderNotificationController
{
    /// <summary>
    /// Trimming keeps the 512 receipts with the latest times; loading also reads at most this many.
    /// </summary>
    private const int ReceiptLimit = 512;

    private readonly NotifyIcon _tray;
    private readonly string _path;
    private readonly HashSet<string> _checkedChores = new(StringComparer.Ordinal);
    private string _scope = "";
    /// <summary>
    /// Receipt keys are bundle keys, each mapped to the time of the first delivery seen for it.
    /// </summary>
    private Dictionary<string, DateTimeOffset> _receipts = new(StringComparer.Ordinal);

    public ReminderNotificationController(NotifyIcon tray)
    {
        _tray = tray;
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Gates",
            "reminder-receipts.json");
        // A missing or unreadable file leaves the controller empty, with no scope.
        Load();
    }

    /// <summary>An older chore reminder remains bound to its task. Once the
    /// scoped task snapshot is checked, this device must not speak that stale
    /// text in a later bundle or after restart.</summary>
    public void SuppressChore(string choreId)
    {
        // Suppressions are held only in memory and are never written to the receipts file.
        _checkedChores.Add(choreId);
    }

    /// <summary>Forgets every trace of the previous account. A new account in the
    /// same scope may lawfully reuse task and sequence identifiers, so leaving
    /// the identifier-only receipt map in place would suppress a fresh reminder
    /// and could speak an earlier account's task text.</summary>
    internal void ClearAccount()
    {
        _scope = "";
        _receipts.Clear();
        _checkedChores.Clear();
        // File.Delete does nothing when the file is absent, so clearing twice is harmless.
        File.Delete(_path);
        File.Delete(_path + ".tmp");
        _tray.BalloonTipTitle = "";
        _tray.BalloonTipText = "";
    }

    public void Update(string scope, IReadOnlyList<DeviceReminder> reminders, DateTimeOffset serverTime,
        string? timeZoneIdentifier = null)
    {
        bool changed = false;
        // Identifiers are only meaningful within one scope, so a new scope starts with no receipts
        // or suppressions.
        if (!string.Equals(_scope, scope, StringComparison.Ordinal))
        {
            _scope = scope;
            _receipts.Clear();
            _checkedChores.Clear();
            changed = true;
        }

        // Hold a stale chore back without suppressing the sequence's newer task
        // wording or a later independent reminder bundle in the same stream.
        reminders = [.. reminders.Where(item =>
            item.ChoreIds.Count == 0 || !item.ChoreIds.All(_checkedChores.Contains))];

        // Any reminder whose key is in this set after the call is recorded, so the balloon and the
        // receipts come from the same pass.
        var seen = _receipts.Keys.ToHashSet(StringComparer.Ordinal);
        DeviceReminder? latest = ReminderDelivery.TakeLatestUnseen(reminders, seen, serverTime, timeZoneIdentifier);
        foreach (DeviceReminder item in reminders.Where(item => seen.Contains(item.BundleKey)))
        {
            // TryAdd keeps the first recorded time, so a re-sent bundle never looks newer than it
            // is.
            changed |= _receipts.TryAdd(item.BundleKey, item.At);
        }

        if (_receipts.Count > ReceiptLimit)
        {
            // Keeps the newest 512 by time. Receipts that tie at the cut-off are chosen in
            // dictionary order.
            _receipts = _receipts.OrderByDescending(item => item.Value)
                .Take(ReceiptLimit)
                .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
            changed = true;
        }

        // Receipts are saved before the balloon is shown.
        if (changed)
            Save();
        if (latest is null)
            return;
        // Cut to the shell's balloon limits of 63 characters for the title and 255 for the text.
        _tray.BalloonTipTitle = Truncate(latest.Title, 63);
        _tray.BalloonTipText = Truncate(latest.Body, 255);
        _tray.ShowBalloonTip(8000);
    }

    /// <summary>When a chore the device had already notified comes back, tells
    /// the person directly: its title, the reopen wording with the optional
    /// note and, when a wait is recorded, how soon it comes back. Forgetting
    /// the chore's suppression lets a later bundle list it again.</summary>
    public void NotifyReopened(ChoreOccurrence chore, DateTimeOffset? holdsAt, string? timeZoneIdentifier)
    {
        // Dropping the suppression first means a later bundle that names this chore is not
        // filtered out.
        _checkedChores.Remove(chore.Id);

        string declaration = GatesCopy.ChoreReopened(chore.Title, chore.ReopenNote);
        _tray.BalloonTipTitle = Truncate(chore.Title, 63);
        _tray.BalloonTipText = Truncate(holdsAt is { } at
            ? $"{declaration}\n{GatesCopy.ReopenCountdown(at, timeZoneIdentifier)}"
            : declaration, 255);
        _tray.ShowBalloonTip(8000);
    }

    private void Load()
    {
        try
        {
            string json = File.ReadAllText(_path);
            ReminderReceiptsDisk? saved = JsonSerializer.Deserialize<ReminderReceiptsDisk>(json);
            if (saved is null)
                return;
            _scope = saved.Scope ?? "";
            // For a duplicate id, the later entry wins. Entries with an empty or missing id are
            // skipped.
            foreach (ReminderReceipt item in (saved.Receipts ?? []).Take(ReceiptLimit))
            {
                if (item.Id is { Length: > 0 })
                    _receipts[item.Id] = item.At;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    private void Save()
    {
        try
        {
            // Writing a temporary file and moving it over the old one means an interrupted write
            // leaves the previous file whole. A failed save is ignored and the in-memory receipts
            // stay as they are.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new ReminderReceiptsDisk(
                _scope,
                _receipts.Select(item => new ReminderReceipt(item.Key, item.Value)).ToArray())));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
    private static string Truncate(string value, int length) =>
        value.Length <= length ? value : value[..length];

    /// <summary>A reminder the device has already received, kept across restarts.</summary>
    private sealed record ReminderReceipt(string Id, DateTimeOffset At);
    private sealed record ReminderReceiptsDisk(string? Scope, IReadOnlyList<ReminderReceipt>? Receipts);
}

/// <summary>Finds a second running Gates desktop for the same signed-in person:
/// two desktop applications both following the account would both speak.
/// <para/>
/// Sessions are checked because running as another user is routine on shared
/// machines and is not a duplicate.
/// <para/>
/// The winner is decided by process start time, the earlier wins; equal start
/// times fall back to the lower process Id, so exactly one of two processes
/// retires, deterministically.
/// Any failure probing reports "no twin": a crippled instance is far worse
/// than the duplicate this prevents.</summary>
internal static class SingleDesktop
{
    internal static bool AnotherIsRunning()
    {
        try
        {
            using Process current = Process.GetCurrentProcess();
            // Without our own executable path no twin can be matched, so report none.
            string? path = current.MainModule?.FileName;
            if (path is null)
                return false;
            DateTime started = current.StartTime;
            // The list includes this process, so the Id check below is needed.
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                using (process)
                {
                    try
                    {
                        // HasExited and MainModule can throw when a process exits or is out of
                        // reach. The inner catch skips only that process.
                        if (process.Id == current.Id || process.SessionId != current.SessionId ||
                            process.HasExited)
                        {
                            continue;
                        }
                        // Windows paths are case-insensitive, so the same executable can be
                        // spelled differently.
                        if (!string.Equals(process.MainModule?.FileName, path,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Only the later-started instance sees a twin and retires. On equal start
                        // times, the lower Id wins.
                        if (process.StartTime < started || (process.StartTime == started && process.Id < current.Id))
                            return true;
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or
                        System.ComponentModel.Win32Exception or NotSupportedException)
                    {
                    }
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or
            System.ComponentModel.Win32Exception or NotSupportedException)
        {
        }
        return false;
    }
}
