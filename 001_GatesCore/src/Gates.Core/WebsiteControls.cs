/*
 * Decides whether a hostname is blocked by normalizing both the hostname and each configured rule,
 * then matching the domain exactly or as a subdomain, and only while protection is active and
 * neither reminders-only mode nor the safety release applies.
 */
namespace Gates.Core;

public sealed record WebsiteControls(
    bool TrackingEnabled,
    IReadOnlyList<string> BlockedDomains)
{
    public static string? Normalize(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 254) return null;
        var text = value.EndsWith('.') ? value[..^1] : value;
        var lowered = text.ToLowerInvariant();
        var labels = lowered.Split('.');
        if (lowered.Length > 253 || labels.Length <= 1 || labels[^1].All(char.IsDigit) ||
            !labels.All(label => label is { Length: > 0 and <= 63 } && label[0] != '-' &&
                label[^1] != '-' && label.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')))
            return null;
        return lowered;
    }

    public bool Blocks(string hostname, ProtectionMode mode, bool remindersOnly,
        bool safetyReleased)
    {
        if (mode != ProtectionMode.Active || remindersOnly || safetyReleased)
            return false;
        var domain = Normalize(hostname);
        // The leading dot means "ads.example.com" matches the rule "example.com", but
        // "badexample.com" does not. Invalid rules and the two listed fixed domains never block
        // anything.
        return domain is not null && BlockedDomains.Any(rule =>
        {
            var normalized = Normalize(rule);
            return normalized is not null && normalized is not ("service.example" or "relay.service.example") &&
                (domain == normalized || domain.EndsWith("." + normalized, StringComparison.Ordinal));
        });
    }

    public static WebsiteControls Disabled { get; } = new(false, Array.Empty<string>());
}

public sealed record WebsiteUsage(string DateKey, string Domain, long Seconds);
