namespace Gates.Core;

using System.Text;

public static class WebNavigation
{
    private static readonly Uri Checklist = new("https://portal.example/console/chores?embed=windows");

    /// <summary>The everyday work list a reminder delivery opens. It applies no pending outcome.</summary>
    public static readonly Uri BountiesPage = new("https://portal.example/console/bounties?embed=windows");

    /// <summary>The service-owned live surface for a child's invested minutes and completed transactions.</summary>
    public static readonly Uri BankPage = new("https://portal.example/console/bank?embed=windows");

    /// <summary>Parent-owned goods, redemption requests, deliveries, and declines.</summary>
    public static readonly Uri ShoppingPage = new("https://portal.example/console/shopping?embed=windows");

    /// <summary>The signed, parent-owned plan a day starts from.</summary>
    public static readonly Uri PlanPage = new("https://portal.example/console/plan?embed=windows");

    /// <summary>Parent-owned events and event-day overrides behind the offline quick exit.</summary>
    public static readonly Uri CalendarPage = new("https://portal.example/console/events-calendar?embed=windows");

    /// <summary>Screen-time settings after an elevated client claim is checked against server audit.</summary>
    public static readonly Uri ScreenTimePage = new("https://portal.example/console/screen-time?embed=windows");

    /// <summary>Notification settings, routed through the server's request-specific reminder grant.</summary>
    public static readonly Uri NotificationsPage = new("https://portal.example/console/notifications?embed=windows");

    /// <summary>Parent-only history routed through the server's elevated exact alert preview grant.</summary>
    public static readonly Uri ParentNotificationsPage = new("https://portal.example/console/history?kind=alerts");

    /// <summary>Whether the address's scheme, host, port, and lack of user information match the origin observed for the load.</summary>
    public static bool IsTrustedTempoOrigin(Uri url) =>
        url.IsAbsoluteUri &&
        url.Scheme == Uri.UriSchemeHttps &&
        string.Equals(url.Host, "portal.example", StringComparison.Ordinal) &&
        url.Port == 443 &&
        url.UserInfo.Length == 0;

    /// <summary>
    /// An exact reminder preview or delivery URL. The existing receipt-key elevation covers the normal parent-origin alert list.
    /// </summary>
    public static bool IsReminderPlanRequest(Uri url) =>
        IsTrustedTempoOrigin(url) &&
        string.Equals(url.AbsolutePath.TrimEnd('/'), "/console/notification-settings/reminder-plan", StringComparison.Ordinal);

    /// <summary>Whether the load's status or login path and the remaining attempts permit one reauthentication.</summary>
    public static bool ShouldReauthenticate(Uri url, int httpStatusCode, int attemptsRemaining) =>
        attemptsRemaining > 0 &&
        (httpStatusCode == 401 ||
         string.Equals(url.AbsolutePath.TrimEnd('/'), "/console/login", StringComparison.Ordinal));

    private static Uri ChorePage(string choreId, string date, string page)
    {
        // choreId must not be null, because its Length is read first. An empty id or one over 100
        // characters yields null, and so does a date not in exact yyyy-MM-dd form under the
        // invariant culture.
        if (choreId.Length is 0 or > 100 ||
            date is not null && !DateOnly.TryParseExact(
                date,
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out _))
        {
            return null;
        }
        // A null date omits the date parameter, leaving only embed=windows.
        var query = date is null ? "embed=windows" : $"date={date}&embed=windows";
        // Escaping keeps the id in one path segment, so "a/b" becomes "a%2Fb".
        return new Uri($"https://portal.example/console/chores/{Uri.EscapeDataString(choreId)}/{page}?{query}");
    }

    public static Uri ExcusePage(string choreId, string date) => ChorePage(choreId, date, "excuse");

    public static Uri SayWhenPage(string choreId, string date) => ChorePage(choreId, date, "say-when");

    /// <summary>The authenticated console destination, replacing the website's generated post-login anchor origin.</summary>
    public static Uri ChecklistDestinationAfterSignIn(Uri url, string? choreId = null, Uri? page = null)
    {
        // A spend or excuse deliverable names its verified page once authentication has completed.
        // Login remains at the console root or chore list and runs queued receipt work over signed HTTPS.
        if (page is not null)
        {
            var path = url.AbsolutePath.TrimEnd('/');
            // AbsoluteUri includes query and fragment, so an exact match means the load already is
            // the target page, and null is returned.
            if (path is not ("/console" or "/console/chores") ||
                string.Equals(url.AbsoluteUri, page.AbsoluteUri, StringComparison.Ordinal))
            {
                return null;
            }
            return page;
        }
        // With a choreId, the destination adds a "#chore-" fragment holding the escaped id.
        var destination = choreId is null
            ? Checklist
            : new Uri(Checklist.AbsoluteUri + "#chore-" + Uri.EscapeDataString(choreId));
        var authenticatedPath = url.AbsolutePath.TrimEnd('/');
        // Without a choreId, only the console root gets a destination. With one, the chore list
        // does too, unless it already shows that fragment.
        if (authenticatedPath != "/console")
        {
            if (choreId is null ||
                authenticatedPath != "/console/chores" ||
                string.Equals(url.AbsoluteUri, destination.AbsoluteUri, StringComparison.Ordinal))
            {
                return null;
            }
        }
        return destination;
    }
}

/// <summary>
/// Every permission request is refused, whatever its kind or origin.
/// </summary>
public static class WebPermissions
{
    /// <summary>The console needs no browser capability today. Closed-by-default is the rule; adding a case is a deliberate decision.</summary>
    public static bool IsAllowed(string permissionKind, Uri origin) => false;
}

public static class WebSignInProtocol
{
    /// <summary>
    /// The trailing slash keeps a path like "/web-sign-in-x" from passing the prefix check.
    /// </summary>
    private const string Prefix = "https://portal.example/web-sign-in/";

    /// <summary>The redemption address from the app WebView's sign-in postMessage JSON. Refuses anything off our own endpoint.</summary>
    public static Uri Parse(string json)
    {
        // Malformed JSON throws JsonException. A missing "url" property makes GetProperty throw,
        // and a non-string value makes GetString throw.
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var raw = document.RootElement.GetProperty("url").GetString();
        // A bare prefix with nothing after it is refused. Host, scheme and path are checked again
        // on the parsed Uri, and any query, fragment or user information is refused.
        if (raw is null
            || !raw.StartsWith(Prefix, StringComparison.Ordinal)
            || raw.Length == Prefix.Length
            || !Uri.TryCreate(raw, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps
            || !string.Equals(url.Host, "portal.example", StringComparison.Ordinal)
            || !url.AbsolutePath.StartsWith("/web-sign-in/", StringComparison.Ordinal)
            || url.Query.Length > 0
            || url.Fragment.Length > 0
            || url.UserInfo.Length > 0)
        {
            throw new System.Text.Json.JsonException("Invalid web sign-in URL");
        }
        return url;
    }
}
