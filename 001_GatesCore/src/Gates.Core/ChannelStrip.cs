namespace Gates.Core;

/// <summary>The title-bar strip shown for every non-stable build.
/// The served channel is preferred over the build channel when known, and
/// Normalize refuses any value that is not made of letters only.</summary>
public static class ChannelStrip
{
    public sealed record Look(string Text, string Background, string Foreground);

    /// <param name="servedChannel">Channel the gate says it serves,
    /// or null when unknown.</param>
    /// <param name="buildChannel">Channel baked into this client at build
    /// time (BuildIdentity.ReleaseChannel).</param>
    /// <param name="buildId">Build identifier shown in the strip.</param>
    public static Look? For(string? servedChannel, string buildChannel, string buildId)
    {
        // A served value that fails Normalize is ignored, so the build channel is used instead.
        var channel = Normalize(servedChannel) ?? Normalize(buildChannel) ?? "stable";
        // A stable channel gets no strip at all.
        if (channel == "stable") return null;
        var (background, foreground) = channel switch
        {
            "beta" => ("#F5A623", "#17120A"),
            "staging" => ("#6D3CC8", "#FFFFFF"),
            _ => ("#B42318", "#FFFFFF") // unknown channel: attention-grabbing default
        };
        // For example, this gives "BETA CHANNEL | BUILD 42". The build id is used as given,
        // without normalizing.
        return new Look($"{channel.ToUpperInvariant()} CHANNEL | BUILD {buildId}", background, foreground);
    }

    public static string? Normalize(string? channel)
    {
        var value = channel?.Trim().ToLowerInvariant();
        // The value is trimmed and lowercased, for example " Beta " becomes "beta". It must then
        // be 1 to 32 ASCII letters, so digits or hyphens give null.
        return value is { Length: > 0 and <= 32 } && value.All(character => character is >= 'a' and <= 'z')
            ? value
            : null;
    }
}
