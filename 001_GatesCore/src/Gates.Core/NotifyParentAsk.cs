namespace Gates.Core;

using System.Text.Json;

/// <summary>A device asking the parent to approve more screen time or to file this app correctly.</summary>
/// <remarks>
///     A value instead of a method with many parameters: one shape in and one record out.
/// </remarks>
public sealed record NotifyParentAsk(
    int? Minutes,
    IReadOnlyList<NotifyReason> Reasons,
    string? Note,
    string? SuggestedGroup,
    string? AppName,
    string? AppExe,
    string? Cluster)
{
    public const int NoteLimit = 200;
    public const int AppNameLimit = 100;
    public const int AppExeLimit = 100;

    public const string MinutesValidationMessage = "Enter a whole number of minutes greater than zero.";

    /// <summary>What the reasons row offers; a wrong group is the app sheet's own bottom action.</summary>
    public static IReadOnlyList<NotifyReason> OfferedReasons { get; } = [NotifyReason.Homework, NotifyReason.MidMatch];

    /// <summary>The key of the request this ask belongs to, if any.</summary>
    public string? RequestId { get; init; }

    /// <summary>A number the parent may approve, more than nothing.</summary>
    public static bool IsValidMinutes(int minutes) => minutes > 0;

    /// <summary>A key that fits the machine's own minted shape, same as a snooze request's.</summary>
    public static bool IsValidRequestId(string? requestId) =>
        requestId is not null
            && requestId.Length == 40
            && requestId.StartsWith("request_", StringComparison.Ordinal)
            && requestId[8..].All(character => char.IsAsciiHexDigitLower(character));

    /// <summary>Nothing to approve, a question to answer.</summary>
    public bool IsNote => Minutes is null;

    /// <summary>The group a named app is already filed in, for a "wrong group" ask.</summary>
    public static string? PreTicked(string? cluster) =>
        cluster is not null && GatesCopy.ClassifyGroups.Contains(cluster, StringComparer.Ordinal) ? cluster : null;

    /// <summary>The group worth sending for the parent's picks, given whether the app was ever filed.</summary>
    /// <remarks>
    ///     For an app that was filed, picking the group it is already in sends nothing; any other
    ///     pick is sent as it is.
    /// </remarks>
    public static string? PickToSend(string? picked, string preTicked, bool filed) =>
        filed && picked == preTicked ? null : picked;

    /// <summary>The machine's spelling of a reason.</summary>
    public static string ReasonKey(NotifyReason reason) => reason switch
    {
        NotifyReason.Homework => "homework",
        NotifyReason.MidMatch => "midMatch",
        _ => "wrongGroup",
    };

    /// <summary>The reason a key names, for the status line.</summary>
    public static NotifyReason? ParseReason(string? key) => key switch
    {
        "homework" => NotifyReason.Homework,
        "midMatch" => NotifyReason.MidMatch,
        "wrongGroup" => NotifyReason.WrongGroup,
        _ => null,
    };

    /// <summary>The ask as the machine will read it — trimmed, folded, and unable to carry a bad shape.</summary>
    /// <exception cref="ArgumentException">Minutes was given and zero or less, or with no usable cluster.</exception>
    /// <remarks>
    ///     Identification fields that cannot be trusted leave the ask unattributed rather than failing it.
    /// </remarks>
    public NotifyParentAsk Clean()
    {
        string? note = Note is null ? null : new string(Note.ReplaceLineEndings("\n").Where(character => character == '\n' || !char.IsControl(character)).ToArray()).Trim();
        if (note is not null && note.Length > NoteLimit)
            note = note[..NoteLimit].TrimEnd();

        string? name = AppName is null ? null : new string(AppName.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (name is not null && name.Length > AppNameLimit)
            name = name[..AppNameLimit].TrimEnd();

        string? exe = AppExe?.Replace('/', '\\').Split('\\')[^1].Trim();
        if (exe is not null
            && (exe.Length > AppExeLimit
                || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || exe.Length <= ".exe".Length
                || exe.Any(char.IsControl)
                || string.Equals(exe, "unknown.exe", StringComparison.OrdinalIgnoreCase)))
            exe = null;

        string? cluster = Cluster is { Length: > 0 and <= 40 } and not "tempo" ? Cluster : null;
        if (Minutes is { } m)
        {
            if (!IsValidMinutes(m) || cluster is null)
                throw new ArgumentException(MinutesValidationMessage, nameof(Minutes));
        }

        bool named = exe is { Length: > 0 };
        return this with
        {
            Reasons = Enum.GetValues<NotifyReason>()
                .Where(reason => Reasons.Contains(reason) && (named || reason != NotifyReason.WrongGroup))
                .ToArray(),
            Note = string.IsNullOrEmpty(note) ? null : note,
            SuggestedGroup = named && SuggestedGroup is { } suggestedGroup && GatesCopy.ClassifyGroups.Contains(suggestedGroup, StringComparer.Ordinal)
                ? suggestedGroup
                : null,
            AppName = string.IsNullOrEmpty(name) ? null : name,
            AppExe = named ? exe : null,
            Cluster = cluster,
        };
    }

    /// <summary>This ask as it will be written into the queue.</summary>
    /// <exception cref="ArgumentException"><see cref="Clean"/>'s: a minutes figure of zero or less, or with no usable cluster.</exception>
    public Dictionary<string, object?> Body(string id, string kidId, string deviceId, DateTimeOffset at, string zone, int snoozesUsedToday)
    {
        NotifyParentAsk cleaned = Clean();
        Dictionary<string, object?> body = new()
        {
            ["id"] = id,
            ["kidID"] = kidId ?? "",
            ["deviceID"] = deviceId ?? "",
            ["at"] = at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["kind"] = "snooze",
            ["state"] = "pending",
            ["snoozesUsedToday"] = snoozesUsedToday,
        };
        if (zone is { Length: > 0 })
            body["zone"] = zone;
        if (cleaned.Cluster is { } cluster)
            body["cluster"] = cluster;
        if (cleaned.Minutes is { } minutes)
            body["minutes"] = minutes;
        body["reasons"] = cleaned.Reasons.Select(ReasonKey).ToArray();
        if (cleaned.Note is { } text)
            body["note"] = text;
        if (cleaned.SuggestedGroup is { } suggestedGroup)
            body["suggestedGroup"] = suggestedGroup;
        if (cleaned.AppName is { } appName)
            body["appName"] = appName;
        if (cleaned.AppExe is { } appExe)
            body["appExe"] = appExe;
        return body;
    }
}
