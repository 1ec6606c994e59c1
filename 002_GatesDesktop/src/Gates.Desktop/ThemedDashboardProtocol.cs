using System.Text.Json;

namespace Gates.Desktop;

/// <summary>A button the themed page asked for: the action name and, for chore actions, the chore id
/// (for save-reminder-plan the start minutes, for reject-parent-sign-in the pairing id).</summary>
public sealed record ThemedDashboardAction(string Action, string? Id);

/// <summary>One message the page posts: {"type":"ready"}, {"type":"failed"} or
/// {"type":"action","action":…,"id":…}.</summary>
public sealed record ThemedDashboardMessage(string Type, string? Action = null, string? Id = null);

/// <summary>The bundled page's side of the themed dashboard: its one entry address and the messages it may post.</summary>
public static class ThemedDashboardProtocol
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Only the bundled page itself: https, the virtual host, port 443, /index.html, no query or user info.</summary>
    public static bool IsEntry(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed) &&
        parsed.Scheme == Uri.UriSchemeHttps &&
        parsed.Host == "dashboard.tempo.local" &&
        parsed.Port == 443 &&
        parsed.UserInfo.Length == 0 &&
        parsed.Query.Length == 0 &&
        parsed.AbsolutePath == "/index.html";

    /// <summary>The page's message; throws <see cref="JsonException"/> when it is not a message object.</summary>
    public static ThemedDashboardMessage? Parse(string webMessageAsJson) =>
        JsonSerializer.Deserialize<ThemedDashboardMessage>(webMessageAsJson, JsonOptions);
}
