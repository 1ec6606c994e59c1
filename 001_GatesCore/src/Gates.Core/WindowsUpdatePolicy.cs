/*
 * Reads an update's response headers into a validated manifest, decides whether that build should
 * replace the installed one, and computes install and retry times. Parse throws
 * InvalidDataException on the first bad or missing header. The WindowsUpdatePolicy functions only
 * return timestamps, and callers compare them with the current time through ShouldInstall and
 * CanRetry.
 */
using System.Globalization;

namespace Gates.Core;

public enum WindowsUpdatePriority
{
    Recommended,
    Mandatory
}

public enum WindowsUpdatePhase
{
    Downloading,
    Checking,
    ReadyForInstall,
    Installing,
    RetryScheduled,
    UpToDate,
    Mandatory
}

public sealed record WindowsUpdateManifest(
    string BuildId,
    ulong BuildNumber,
    string Sha256,
    WindowsUpdatePriority Priority,
    long Size,
    DateTimeOffset PublishedAt,
    string? Channel = null)
{
    // A hard ceiling keeps a misconfigured or hostile update host from turning the
    // background updater into either unbounded bandwidth use or unbounded disk use.
    public const long MaximumSize = 512L * 1024 * 1024;

    public static WindowsUpdateManifest Parse(
        IReadOnlyDictionary<string, string> headers)
    {
        var idText = Required(headers, "X-Gates-Build-ID");
        // Gates build IDs are exact positive decimal counters. NumberStyles.None rejects
        // sign, grouping, or localized punctuation.
        if (!ulong.TryParse(idText, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ||
            id == 0 || idText != id.ToString(CultureInfo.InvariantCulture))
            throw new InvalidDataException("The update build ID is invalid.");

        var digest = Required(headers, "X-Gates-SHA256");
        // Sixty-four hex characters is a 256-bit digest. Either case is accepted here, and the
        // digest is stored lowercased.
        if (digest.Length != 64 || digest.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException("The update checksum is invalid.");

        var priority = Required(headers, "X-Gates-Update-Priority") switch
        {
            "recommended" => WindowsUpdatePriority.Recommended,
            "mandatory" => WindowsUpdatePriority.Mandatory,
            _ => throw new InvalidDataException("The update priority is invalid.")
        };

        var sizeText = Required(headers, "X-Gates-Release-Size");
        // The same round-trip rule applies to size, which must be between 1 and MaximumSize
        // (536,870,912 bytes).
        if (!long.TryParse(sizeText, NumberStyles.None, CultureInfo.InvariantCulture, out var size)
            || size <= 0 || size > MaximumSize ||
            sizeText != size.ToString(CultureInfo.InvariantCulture))
            throw new InvalidDataException("The update size is invalid.");

        // The K specifier accepts "Z" or an explicit offset, but any nonzero offset such as +02:00
        // is rejected, so the timestamp must be UTC.
        if (!DateTimeOffset.TryParseExact(Required(headers, "X-Gates-Published-At"),
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var publishedAt) || publishedAt.Offset != TimeSpan.Zero)
            throw new InvalidDataException("The update publication time is invalid.");

        // An absent or unrecognized channel becomes null instead of failing the parse.
        var channel = headers.TryGetValue("X-Gates-Release-Channel", out var value) &&
            value is "stable" or "beta" ? value : null;
        return new(idText, id, digest.ToLowerInvariant(), priority, size, publishedAt,
            channel);
    }

    // Build IDs are exact positive decimal counters; an unparsable current build is
    // never considered older.
    public bool IsNewerThan(string currentBuild) =>
        ulong.TryParse(currentBuild, NumberStyles.None, CultureInfo.InvariantCulture,
            out var current) && current > 0 && BuildNumber > current;

    /// <summary>
    /// For example, an installed beta build 120 is replaced by stable build 100 because the
    /// channels differ and the numbers are not equal. A manifest with a null channel replaces only
    /// a strictly larger build.
    /// </summary>
    public bool Replaces(string? installedBuild, string? installedChannel) =>
        Replaces(BuildNumber, Channel, installedBuild, installedChannel);

    // Promotions replace an older line even when its build counter is larger. This
    // lets a beta install re-enter stable and receive future updates.
    public static bool Replaces(ulong build, string? channel, string? installedBuild,
        string? installedChannel) =>
        ulong.TryParse(installedBuild, NumberStyles.None, CultureInfo.InvariantCulture,
            out var installed) && installed > 0 && (build > installed || channel is not null &&
            channel != installedChannel && build != installed);

    /// <summary>
    /// A header counts as missing when it is absent, empty or whitespace only.
    /// </summary>
    private static string Required(IReadOnlyDictionary<string, string> values, string name)
    {
        if (!values.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value))
            throw new InvalidDataException($"The update response is missing {name}.");
        return value;
    }
}

public sealed record WindowsUpdateCheck(
    bool Checking,
    DateTimeOffset? CheckedAt,
    bool UpToDate);

public sealed record WindowsUpdateNotice(
    string BuildId,
    WindowsUpdatePriority Priority,
    DateTimeOffset InstallAt,
    WindowsUpdatePhase Phase,
    string? Message = null);

public static class WindowsUpdatePolicy
{
    /// <summary>
    /// Installs one minute after the update is ready, unless an earlier deadline already exists.
    /// For example, with readyAt at 10:00 and an existing deadline of 10:00:30, the result stays
    /// 10:00:30.
    /// </summary>
    public static DateTimeOffset InstallAt(
        WindowsUpdatePriority priority,
        DateTimeOffset readyAt,
        DateTimeOffset? existingDeadline = null)
    {
        var recommended = readyAt.Add(TimeSpan.FromMinutes(1));
        return existingDeadline is { } deadline && deadline < recommended
            ? deadline
            : recommended;
    }

    /// <summary>
    /// The comparison is inclusive, so installation is due at exactly installAt.
    /// </summary>
    public static bool ShouldInstall(DateTimeOffset installAt, DateTimeOffset now) =>
        now >= installAt;

    /// <summary>
    /// Backoff grows with failures: zero or one failure waits 1 minute, two failures wait 5
    /// minutes, and three or more wait 15 minutes.
    /// </summary>
    public static DateTimeOffset RetryAt(int failedAttempts, DateTimeOffset now) =>
        now.Add(failedAttempts switch
        {
            <= 1 => TimeSpan.FromMinutes(1),
            2 => TimeSpan.FromMinutes(5),
            _ => TimeSpan.FromMinutes(15)
        });

    /// <summary>
    /// Like ShouldInstall, this is inclusive at exactly retryAt.
    /// </summary>
    public static bool CanRetry(DateTimeOffset retryAt, DateTimeOffset now) =>
        now >= retryAt;
}
