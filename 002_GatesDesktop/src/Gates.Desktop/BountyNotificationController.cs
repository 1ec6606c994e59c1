/*
 * Remembers which bounty notices have already been announced and shows a tray balloon for the
 * first unseen notice in each Update. Each receipt maps a notice key to its time and is kept in a
 * JSON file under local application data. Load runs from the constructor, Update prunes, adds and
 * saves receipts, and ClearAccount wipes both memory and disk.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Gates.Core;

namespace Gates.Desktop;

internal sealed class BountyNotificationController
{
    private const int ReceiptLimit = 256;
    private static readonly TimeSpan ReceiptLifetime = TimeSpan.FromDays(30);
    private readonly NotifyIcon _tray;
    private readonly string _path;
    private Dictionary<string, DateTimeOffset> _receipts = new(StringComparer.Ordinal);

    public BountyNotificationController(NotifyIcon tray, string fileName = "bounty-receipts.json")
    {
        _tray = tray;
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gates", fileName);
        Load();
    }

    internal void ClearAccount()
    {
        _receipts.Clear();
        File.Delete(_path);
        File.Delete(_path + ".tmp");
    }

    // Receipts are saved before the balloon is shown, so each notice is announced at most once.
    public BountyNotice? Update(IReadOnlyList<BountyNotice> notices, DateTimeOffset now, bool showAlert = true)
    {
        // A receipt expires only when it is over 30 days old relative to now and absent from the
        // current notice list, so a notice that is still listed is never announced again.
        var newNotices = notices.Where(notice => !_receipts.ContainsKey(notice.Key)).ToArray();
        var expired = _receipts.Where(item => now - item.Value > ReceiptLifetime && notices.All(notice => notice.Key != item.Key))
            .Select(item => item.Key).ToArray();
        foreach (var key in expired) _receipts.Remove(key);
        if (newNotices.Length == 0)
        {
            // When nothing is new, the file is rewritten only if pruning changed the receipts.
            if (expired.Length > 0) Save();
            return null;
        }

        foreach (var added in newNotices) _receipts[added.Key] = added.At;
        // Above 256 receipts, keys still in the current list are kept first and then the newest by
        // time, trimming to exactly 256.
        if (_receipts.Count > ReceiptLimit)
            _receipts = _receipts.OrderByDescending(item => notices.Any(notice => notice.Key == item.Key))
                .ThenByDescending(item => item.Value).Take(ReceiptLimit)
                .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
        Save();
        // With alerts off, new notices are still recorded as seen, but nothing is shown or
        // returned.
        if (!showAlert) return null;

        var notice = newNotices[0];
        // The title and body are cut to 63 and 255 characters, counted in UTF-16 units, before
        // display.
        _tray.BalloonTipTitle = Truncate(notice.Title, 63);
        _tray.BalloonTipText = Truncate(notice.Body, 255);
        _tray.ShowBalloonTip(8000);
        return notice;
    }

    private void Load()
    {
        try
        {
            // A missing or unreadable file leaves the receipts empty. At most 256 entries are
            // read, empty keys are skipped, and a repeated key keeps its last time.
            foreach (var item in JsonSerializer.Deserialize<IReadOnlyList<BountyReceipt>>(File.ReadAllText(_path))?.Take(ReceiptLimit) ?? [])
                if (item.Key is { Length: > 0 })
                    _receipts[item.Key] = item.At;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            // Saving is best effort: I/O and access errors are swallowed, and the in-memory
            // receipts stay current.
            File.WriteAllText(temporary, JsonSerializer.Serialize(_receipts
                .Select(item => new BountyReceipt(item.Key, item.Value)).ToArray()));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string Truncate(string value, int length) =>
        value.Length <= length ? value : value[..length];

    private sealed record BountyReceipt(string Key, DateTimeOffset At);
}
