using System.Text.Json;
using Gates.Desktop;

namespace Gates.Tests.Desktop;

public class ThemedDashboardProtocolTests
{
    [Theory]
    [InlineData("https://dashboard.tempo.local/index.html", true)]
    [InlineData("http://dashboard.tempo.local/index.html", false)]
    [InlineData("https://dashboard.tempo.local:8443/index.html", false)]
    [InlineData("https://dashboard.tempo.local/index.html?next=x", false)]
    [InlineData("https://dashboard.tempo.local/other.html", false)]
    [InlineData("https://portal.example/index.html", false)]
    [InlineData(null, false)]
    public void Only_the_bundled_page_is_the_entry(string? uri, bool entry)
    {
        Assert.Equal(entry, ThemedDashboardProtocol.IsEntry(uri));
    }

    [Fact]
    public void The_page_posts_ready_and_actions_and_nothing_malformed_passes()
    {
        Assert.Equal("ready", ThemedDashboardProtocol.Parse("""{"type":"ready"}""")?.Type);
        Assert.Equal(new ThemedDashboardMessage("action", "check-chore", "dishes"),
            ThemedDashboardProtocol.Parse("""{"type":"action","action":"check-chore","id":"dishes"}"""));
        Assert.ThrowsAny<JsonException>(() => ThemedDashboardProtocol.Parse("[1]"));
    }
}
