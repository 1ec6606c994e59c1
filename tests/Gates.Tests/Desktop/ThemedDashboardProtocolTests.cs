using System.Text.Json;
using Gates.Desktop;

namespace Gates.Tests.Desktop;

public class ThemedDashboardProtocolTests
{
    [Fact]
    public void Only_the_bundled_page_posts_ready_and_actions_and_nothing_malformed_passes()
    {
        Assert.True(ThemedDashboardProtocol.IsEntry("https://dashboard.tempo.local/index.html"));
        Assert.All(new[] { "http://dashboard.tempo.local/index.html", "https://dashboard.tempo.local:8443/index.html",
            "https://dashboard.tempo.local/index.html?next=x", "https://dashboard.tempo.local/other.html", "https://portal.example/index.html" },
            uri => Assert.False(ThemedDashboardProtocol.IsEntry(uri)));
        Assert.Equal("ready", ThemedDashboardProtocol.Parse("""{"type":"ready"}""")?.Type);
        Assert.Equal(new ThemedDashboardMessage("action", "check-chore", "dishes"),
            ThemedDashboardProtocol.Parse("""{"type":"action","action":"check-chore","id":"dishes"}"""));
        Assert.ThrowsAny<JsonException>(() => ThemedDashboardProtocol.Parse("[1]"));
    }
}
