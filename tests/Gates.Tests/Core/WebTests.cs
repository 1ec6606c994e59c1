using System.Globalization;
using System.Text.Json;
using Gates.Core;

namespace Gates.Tests.Core;

public class WebTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.Parse("2025-07-01T08:30:00Z", CultureInfo.InvariantCulture);

    [Fact]
    public void Chore_pages_and_the_sign_in_destination_are_built_on_the_console()
    {
        var excuse = WebNavigation.ExcusePage("chore 1", "2025-03-03");
        Assert.Equal("https://portal.example/console/chores/chore%201/excuse?date=2025-03-03&embed=windows", excuse.AbsoluteUri);
        Assert.Equal("https://portal.example/console/chores/c/say-when?embed=windows", WebNavigation.SayWhenPage("c", null!).AbsoluteUri);
        Assert.Equal([null, null], new[] { ("", "2025-03-03"), (new string('c', 101), "2025-03-03"), }.Select(item => WebNavigation.ExcusePage(item.Item1, item.Item2)));
        Assert.Null(WebNavigation.ExcusePage("c", "03/03/2025"));

        var console = new Uri("https://portal.example/console/");
        var chores = new Uri("https://portal.example/console/chores");
        Assert.Equal("https://portal.example/console/chores?embed=windows", WebNavigation.ChecklistDestinationAfterSignIn(console).AbsoluteUri);
        var anchored = WebNavigation.ChecklistDestinationAfterSignIn(chores, "c1");
        Assert.Equal("https://portal.example/console/chores?embed=windows#chore-c1", anchored.AbsoluteUri);
        Assert.Equal([null, null, null, excuse, null, null],
            new (Uri, string?, Uri?)[] { (chores, null, null), (new Uri("https://portal.example/console/bank"), "c1", null), (anchored, "c1", null),
                    (chores, null, excuse), (new Uri("https://portal.example/console/bank"), null, excuse), (chores, null, chores) }
                .Select(item => WebNavigation.ChecklistDestinationAfterSignIn(item.Item1, item.Item2, item.Item3)));
    }

    [Theory]
    [InlineData("https://portal.example/console", true)]
    [InlineData("http://portal.example/console", false)]
    [InlineData("https://portal.example:8443/console", false)]
    [InlineData("https://kid@portal.example/console", false)]
    [InlineData("https://portal.example.evil/console", false)]
    public void Only_the_console_origin_is_trusted(string url, bool trusted)
    {
        Assert.Equal(trusted, WebNavigation.IsTrustedTempoOrigin(new Uri(url)));
        Assert.Equal(trusted, WebNavigation.IsReminderPlanRequest(new Uri(new Uri(url), "/console/notification-settings/reminder-plan/")));
        Assert.False(WebPermissions.IsAllowed("camera", new Uri(url)));
    }

    [Fact]
    public void A_page_reauthenticates_once_on_401_or_the_login_path()
    {
        var chores = new Uri("https://portal.example/console/chores");
        var login = new Uri("https://portal.example/console/login/");
        Assert.Equal([true, true, false, false], new[] { (chores, 401, 1), (login, 200, 1), (chores, 200, 1), (login, 401, 0) }
            .Select(item => WebNavigation.ShouldReauthenticate(item.Item1, item.Item2, item.Item3)));
        Assert.False(WebNavigation.IsReminderPlanRequest(chores));
    }

    [Theory]
    [InlineData("https://portal.example/web-sign-in/abc", true)]
    [InlineData("https://portal.example/web-sign-in/", false)]
    [InlineData("https://portal.example/web-sign-in/abc?next=x", false)]
    [InlineData("https://portal.example/web-sign-in/abc#x", false)]
    [InlineData("https://portal.example/web-sign-in/../admin", false)]
    [InlineData("https://portal.example.evil/web-sign-in/abc", false)]
    public void Sign_in_redeems_only_our_own_endpoint(string url, bool accepted)
    {
        var json = JsonSerializer.Serialize(new { url });
        if (accepted) Assert.Equal(url, WebSignInProtocol.Parse(json).AbsoluteUri);
        else Assert.Throws<JsonException>(() => WebSignInProtocol.Parse(json));
    }

    [Theory]
    [InlineData("Games.Example.com.", "games.example.com")]
    [InlineData("bad domain.com", null)]
    [InlineData("1.2.3.4", null)]
    [InlineData("localhost", null)]
    [InlineData("-a.example.com", null)]
    [InlineData("a..com", null)]
    [InlineData("", null)]
    public void Blocked_domains_are_normalized_hostnames(string value, string? normalized)
    {
        Assert.Equal(normalized, WebsiteControls.Normalize(value));
    }

    [Theory]
    [InlineData("www.games.example.com", ProtectionMode.Active, false, false, true)]
    [InlineData("GAMES.example.com", ProtectionMode.Active, false, false, true)]
    [InlineData("notgames.example.com", ProtectionMode.Active, false, false, false)]
    [InlineData("api.service.example", ProtectionMode.Active, false, false, false)]
    [InlineData("www.games.example.com", ProtectionMode.FailedOpen, false, false, false)]
    [InlineData("www.games.example.com", ProtectionMode.Active, true, false, false)]
    [InlineData("www.games.example.com", ProtectionMode.Active, false, true, false)]
    public void A_site_is_blocked_only_while_protection_is_fully_on(string host, ProtectionMode mode, bool remindersOnly, bool released, bool blocked)
    {
        var controls = new WebsiteControls(true, ["Games.Example.com.", "service.example", "bad rule"]);
        Assert.Equal(blocked, controls.Blocks(host, mode, remindersOnly, released));
    }

    [Fact]
    public void Policy_goes_stale_after_ten_minutes_and_fails_open_after_a_week_or_at_its_end()
    {
        Assert.Equal([false, false, true], new DateTimeOffset?[] { null, Now.AddMinutes(-10), Now.AddMinutes(-11) }.Select(at => Freshness.IsStale(at, Now)));
        Assert.Equal([true, true, false], new DateTimeOffset?[] { null, Now.AddDays(-7), Now.AddDays(-6) }.Select(at => Freshness.ShouldFailOpen(at, Now)));
        Assert.True(Freshness.ShouldFailOpen(Now.AddDays(-1), Now, Now) && !Freshness.ShouldFailOpen(Now.AddDays(-1), Now.AddSeconds(1), Now));
        Assert.Equal(["never", "just now", "just now", "5 min ago", "1 h 30 min ago"],
            new DateTimeOffset?[] { null, Now.AddSeconds(-59), Now.AddMinutes(5), Now.AddMinutes(-5), Now.AddMinutes(-90) }.Select(at => Freshness.Elapsed(at, Now)));
    }

    [Fact]
    public void Feature_bits_and_notification_preferences_read_missing_as_on()
    {
        JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;
        var bits = FeatureBits.Parse(Json("""{ "features": ["chores.photos", 3] }"""));
        Assert.Equal(["chores.photos"], bits!);
        Assert.Equal((true, false, true), (FeatureBits.IsOn(bits, FeatureBits.ChorePhotos), FeatureBits.IsOn(bits, FeatureBits.Calendar), FeatureBits.IsOn(null, FeatureBits.Calendar)));
        Assert.Null(FeatureBits.Parse(Json("""{ "features": "chores.photos" }""")));
        Assert.Null(FeatureBits.Parse(Json("[]")));

        Assert.Equal(new DeviceNotificationPreferences(false, true), DeviceNotificationPreferences.Parse(Json("""{ "notificationPreferences": { "preferences": { "sent": false, "bountyUpdates": "no" } } }""")));
        Assert.Equal(new DeviceNotificationPreferences(), DeviceNotificationPreferences.Parse(Json("""{ "notificationPreferences": { "preferences": [] } }""")));
    }

    [Theory]
    [InlineData(null, BorderLook.Pill, true)]
    [InlineData("not json", BorderLook.Pill, true)]
    [InlineData("null", BorderLook.Pill, true)]
    [InlineData("""{"Look":"Rainbow","AnimateRainbow":false}""", BorderLook.Pill, false)]
    [InlineData("""{"Look":"99"}""", BorderLook.Pill, true)]
    [InlineData("""{"Look":"RainbowStripes","AnimateRainbow":false}""", BorderLook.RainbowStripes, false)]
    public void A_saved_border_reads_back_or_falls_back(string? json, BorderLook look, bool animate)
    {
        Assert.Equal(new BorderAppearance(look, animate), BorderAppearance.Parse(json));
        Assert.Equal(new BorderAppearance(look, animate), BorderAppearance.Parse(new BorderAppearance(look, animate).Serialize()));
    }

    [Fact]
    public void Only_an_animating_rainbow_moves_in_the_last_half_minute_and_hues_go_round_the_wheel()
    {
        var rainbow = new BorderAppearance(BorderLook.RainbowAround);
        Assert.Equal([true, true, false, false, false], new int?[] { 30, 1, 31, 0, null }.Select(rainbow.Animates));
        Assert.False(new BorderAppearance(BorderLook.RainbowStripes, false).Animates(10) || BorderAppearance.Default.Animates(10));
        Assert.Equal([(255, 0, 0), (128, 255, 0), (0, 255, 255), (128, 0, 255)],
            new[] { 0, 0.25, 1.5, -0.25 }.Select(turn => BorderAppearance.Hue(turn)).Select(rgb => ((int)rgb.R, (int)rgb.G, (int)rgb.B)));
    }

    [Theory]
    [InlineData(null, "stable", null, null)]
    [InlineData(" Stable ", "beta", null, null)]
    [InlineData("Beta", "stable", "BETA CHANNEL | BUILD 42", "#F5A623")]
    [InlineData("beta-2", "staging", "STAGING CHANNEL | BUILD 42", "#6D3CC8")]
    [InlineData(null, "nightly", "NIGHTLY CHANNEL | BUILD 42", "#B42318")]
    public void Non_stable_builds_show_a_channel_strip(string? served, string build, string? text, string? background)
    {
        var strip = ChannelStrip.For(served, build, "42");
        Assert.Equal((text, background), (strip?.Text, strip?.Background));
    }

    [Fact]
    public void Policy_times_are_read_on_the_policy_clock()
    {
        Assert.Equal(Now, PolicyTime.At("2025-07-01", "09:30", "Europe/London"));
        Assert.Equal(Now, PolicyTime.At("2025-07-01", "08:30", "Mars/Olympus"));
        Assert.Equal(("09:30", "09:30 · Europe/London"), (PolicyTime.Clock(Now, "Europe/London"), PolicyTime.Label(Now, "Europe/London")));
        Assert.Equal("10:00", PolicyTime.OpeningLabel(Now.AddMinutes(30), Now, "Europe/London"));
        Assert.Equal("Wed 2 Jul at 09:30", PolicyTime.OpeningLabel(Now.AddDays(1), Now, "Europe/London"));
        Assert.Equal("17:30", PolicyTime.OpeningLabel(Now.AddHours(16), Now, "America/Los_Angeles"));
    }
}
