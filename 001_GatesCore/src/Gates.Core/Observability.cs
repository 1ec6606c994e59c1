/*
 * Turns log calls into single-line UTC text records, with optional indented detail lines, and
 * appends them to a size-capped set of files that rotate. Entry cleans and bounds the text, and
 * Write collapses identical lines under a lock. Parse reads back exactly what Format produces, and
 * ReadDirectory reads the tail of every .log file in a folder, parses it and merges the entries by
 * time. Excerpt then packs the newest of those entries into a byte budget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Gates.Core;

/// <summary>A readable log that rolls over when it reaches a size limit.</summary>
public sealed class RollingLog
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes; the constructor raises any smaller cap below 1024 to 1024.
    /// </summary>
    public const long DefaultMaxFileBytes = 1 << 20;
    public const int DefaultMaxFiles = 3;
    public const int MaxMessageCharacters = 1000, MaxDetailCharacters = 6000, MaxSourceCharacters = 60;
    /// <summary>Identical lines close together become one line with a count.</summary>
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Mirrors Format: a millisecond UTC timestamp, a five-character level, a source of up to 60
    /// characters with no colon, then the message.
    /// </summary>
    static readonly Regex LinePattern = new(@"^(\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}\.\d{3}Z) (INFO |WARN |ERROR|CRIT ) ([^:]{1,60}): ?(.*)$", RegexOptions.CultureInvariant);
    const string DetailIndent = "    ";
    const string OmittedLine = "[earlier lines omitted]";

    readonly long _maxFileBytes;
    readonly int _maxFiles;
    readonly Func<DateTimeOffset> _clock;
    readonly object _lock = new();
    /// <summary>
    /// These four fields hold the repeat-collapsing state; they are only read or changed inside the
    /// lock in Write.
    /// </summary>
    string? _lastKey;
    DateTimeOffset _lastWrittenAt;
    LogEntry? _lastEntry;
    int _repeats;

    public RollingLog(string directory, string name, long maxFileBytes = DefaultMaxFileBytes, int maxFiles = DefaultMaxFiles, Func<DateTimeOffset>? clock = null)
    {
        if (maxFiles < 1) throw new ArgumentOutOfRangeException(nameof(maxFiles));
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("A log needs a plain file name", nameof(name));
        Directory = directory;
        Name = name;
        _maxFileBytes = Math.Max(1024, maxFileBytes);
        _maxFiles = maxFiles;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public string Directory { get; }
    public string Name { get; }
    public string CurrentPath => Path.Combine(Directory, Name + ".log");
    string RolledPath(int index) => Path.Combine(Directory, $"{Name}.{index}.log");

    public LogEntry Prepare(LogSeverity severity, string source, string message, string? detail = null) =>
        Entry(_clock(), severity, source, message, detail);

    /// <summary>
    /// Makes a line that is safe to write and small enough to store: no line breaks or control
    /// characters in the message, a bounded source and detail, and everything in UTC.
    /// </summary>
    public static LogEntry Entry(DateTimeOffset at, LogSeverity severity, string source, string message, string? detail = null)
    {
        // Every run of characters outside letters, digits, dot, underscore, space and hyphen
        // becomes a dot, so a source can never hold the colon that Parse splits on; for example
        // "net/http:" becomes "net.http." and is then trimmed to "net.http".
        var visibleSource = System.Text.RegularExpressions.Regex.Replace(source ?? "", @"[^A-Za-z0-9._ -]+", ".").Trim(' ', '.');
        if (visibleSource.Length == 0) visibleSource = "Time Gates";
        if (visibleSource.Length > MaxSourceCharacters) visibleSource = visibleSource[..MaxSourceCharacters];

        // Line breaks in the message become spaces so it stays on its one header line; detail
        // keeps its breaks as "\n" and Format indents each of them.
        var visibleMessage = Clip(Plain(LogRedactor.Redact(message)).ReplaceLineEndings(" "), MaxMessageCharacters);
        var visibleDetail = string.IsNullOrWhiteSpace(detail) ? null
            : Clip(Plain(LogRedactor.Redact(detail)).ReplaceLineEndings("\n").TrimEnd(), MaxDetailCharacters);
        return new LogEntry(at.ToUniversalTime(), severity, visibleSource, visibleMessage, visibleDetail);
    }

    public LogEntry? Write(LogSeverity severity, string source, string message, string? detail = null) =>
        Write(Prepare(severity, source, message, detail));

    /// <summary>Writes the line, or returns null when it is a repeat of the line just before it.</summary>
    public LogEntry? Write(LogEntry entry)
    {
        lock (_lock)
        {
            var key = $"{entry.Severity}|{entry.Source}|{entry.Message}";
            // The window is measured from the last written line, not from the last repeat, so a
            // line that keeps repeating for more than five minutes is written again.
            if (key == _lastKey && entry.At - _lastWrittenAt < RepeatWindow)
            {
                _repeats++;
                return null;
            }

            var text = new StringBuilder();
            // Before the next written line, a count is added for any repeats that were swallowed,
            // using the new entry's time; two swallowed repeats give "repeated 2 more times".
            if (_repeats > 0 && _lastEntry is not null)
                text.Append(Format(new LogEntry(entry.At, LogSeverity.Information, _lastEntry.Source,
                    $"The line before repeated {_repeats} more {(_repeats == 1 ? "time" : "times")}.", null)));
            text.Append(Format(entry));
            _repeats = 0;
            _lastKey = key;
            _lastEntry = entry;
            _lastWrittenAt = entry.At;

            // The repeat state is already updated, and IO or permission errors are swallowed, so
            // the entry is returned even when nothing reached the disk.
            try
            {
                System.IO.Directory.CreateDirectory(this.Directory);
                var bytes = Encoding.UTF8.GetBytes(text.ToString());
                var current = new FileInfo(CurrentPath);
                // Rolls only when the current file exists and appending would pass the cap; a
                // single line larger than the cap is still written whole into a fresh file.
                if (current.Exists && current.Length + bytes.Length > _maxFileBytes) Roll();
                // The sharing flags let readers such as ReadDirectory, and deleters, work on the
                // file while it is being appended to.
                using var stream = new FileStream(CurrentPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                stream.Write(bytes);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return entry;
        }
    }

    /// <summary>Old files first, the current file last.</summary>
    public IReadOnlyList<string> Files()
    {
        var files = new List<string>();
        // A higher index is an older file, so counting down lists them oldest first.
        for (var index = _maxFiles - 1; index >= 1; index--)
            if (File.Exists(RolledPath(index))) files.Add(RolledPath(index));
        if (File.Exists(CurrentPath)) files.Add(CurrentPath);
        return files;
    }

    void Roll()
    {
        // With three files, the file at index 2 is deleted, index 1 moves to index 2, and the
        // current file becomes index 1.
        if (_maxFiles == 1) { File.Delete(CurrentPath); return; }
        File.Delete(RolledPath(_maxFiles - 1));
        for (var index = _maxFiles - 2; index >= 1; index--)
            if (File.Exists(RolledPath(index))) File.Move(RolledPath(index), RolledPath(index + 1));
        File.Move(CurrentPath, RolledPath(1));
    }

    public static string Format(LogEntry entry)
    {
        var text = new StringBuilder();
        text.Append(entry.At.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture))
            .Append(' ')
            .Append(Level(entry.Severity))
            .Append(' ')
            .Append(entry.Source)
            .Append(": ")
            .Append(entry.Message)
            .Append('\n');
        // Parse recognises detail lines only by this four-space indent, which is why it must stay
        // in step with DetailIndent.
        if (entry.Detail is not null)
            foreach (var line in entry.Detail.Split('\n'))
                text.Append(DetailIndent).Append(line).Append('\n');
        return text.ToString();
    }

    static string Level(LogSeverity severity) => severity switch
    {
        LogSeverity.Warning => "WARN ",
        LogSeverity.Error => "ERROR",
        LogSeverity.Critical => "CRIT ",
        _ => "INFO ",
    };

    public static IReadOnlyList<LogEntry> Parse(string text)
    {
        var result = new List<LogEntry>();
        LogEntry? current = null;
        StringBuilder? detail = null;
        void Save()
        {
            if (current is null) return;
            result.Add(detail is null ? current : current with { Detail = detail.ToString() });
            current = null;
            detail = null;
        }
        // A line that neither matches the header pattern nor is indented after a header is
        // dropped; Save flushes the pending entry when a new header arrives and again at the end.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var match = LinePattern.Match(line);
            if (match.Success && DateTimeOffset.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at))
            {
                Save();
                var severity = match.Groups[2].Value switch
                {
                    "WARN " => LogSeverity.Warning,
                    "ERROR" => LogSeverity.Error,
                    "CRIT " => LogSeverity.Critical,
                    _ => LogSeverity.Information,
                };
                current = new LogEntry(at, severity, match.Groups[3].Value, match.Groups[4].Value, null);
            }
            else if (current is not null && line.StartsWith(DetailIndent, StringComparison.Ordinal))
            {
                // Joining the indented lines with "\n" restores the detail that Format split.
                if (detail is null) detail = new StringBuilder();
                else detail.Append('\n');
                detail.Append(line[DetailIndent.Length..]);
            }
        }
        Save();
        return result;
    }

    /// <summary>Every line in a folder's logs, oldest first, each file tail at most a few megabytes.</summary>
    public static IReadOnlyList<LogEntry> ReadDirectory(string directory, long maxBytesPerFile = 4 << 20)
    {
        var entries = new List<LogEntry>();
        try
        {
            if (!System.IO.Directory.Exists(directory)) return entries;
            // Merge later sorts by time and its sort is stable, so this name order only decides
            // between entries with equal times.
            foreach (var file in System.IO.Directory.GetFiles(directory, "*.log").Order(StringComparer.Ordinal))
            {
                try
                {
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // Seeking to the tail can land mid-line; that partial first line matches no
                    // header and has no header before it, so Parse drops it.
                    if (stream.Length > maxBytesPerFile) stream.Seek(-maxBytesPerFile, SeekOrigin.End);
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    entries.AddRange(Parse(reader.ReadToEnd()));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return Merge(entries);
    }

    public static IReadOnlyList<LogEntry> Merge(params IEnumerable<LogEntry>[] logs) =>
        logs.SelectMany(log => log).OrderBy(entry => entry.At).ToArray();

    /// <summary>Newest first into a fixed number of bytes; never hands over a half-line.</summary>
    public static string Excerpt(IEnumerable<LogEntry> entries, DateTimeOffset? since, bool errorsOnly, int maxBytes)
    {
        var lines = entries.Where(entry => since is not { } start || entry.At >= start)
            .Where(entry => !errorsOnly || entry.IsError)
            .OrderBy(entry => entry.At)
            .Select(Format)
            .ToList();
        var budget = Math.Max(0, maxBytes);
        var chosen = new List<string>();
        var used = 0;
        // Walks from newest to oldest and stops at the first line that does not fit, so the result
        // is always an unbroken run of the newest lines. Whenever older lines remain, it holds
        // back room for the marker plus its newline: 23 + 1 = 24 bytes. With a 100-byte budget and
        // three 40-byte lines, the newest fits (40 ≤ 76), but the next does not (80 > 76).
        for (var index = lines.Count - 1; index >= 0; index--)
        {
            var size = Encoding.UTF8.GetByteCount(lines[index]);
            if (used + size > budget - (index > 0 ? OmittedLine.Length + 1 : 0)) break;
            chosen.Add(lines[index]);
            used += size;
        }
        chosen.Reverse();
        var text = string.Concat(chosen);
        // The marker is added only if some lines were left out and the budget is larger than the
        // marker itself; the marker is ASCII, so its character count equals its byte count.
        return chosen.Count >= lines.Count || budget <= OmittedLine.Length ? text : OmittedLine + "\n" + text;
    }

    /// <summary>Drops control characters other than tabs and line breaks.</summary>
    static string Plain(string value) => new(value.Where(character => !char.IsControl(character) ||
        character is '\t' or '\n' or '\r').ToArray());
    /// <summary>
    /// Keeps maximum − 1 characters plus an ellipsis, so a clipped value is exactly maximum
    /// characters long; the ellipsis itself takes three bytes in UTF-8.
    /// </summary>
    static string Clip(string value, int maximum) => value.Length > maximum ? value[..(maximum - 1)] + "…" : value;
}
