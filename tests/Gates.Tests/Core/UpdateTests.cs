using System.Globalization;
using System.Text.Json;
using Gates.Core;

namespace Gates.Tests.Core;

public class UpdateTests
{
    static ClientVersions Versions(string status) => ClientVersions.Parse(JsonDocument.Parse(status).RootElement);

    [Fact]
    public void The_server_versions_place_this_build()
    {
        var versions = Versions("""{ "clientVersions": { "minimum": 100, "recommended": 120, "available": "130" } }""");
        Assert.Equal(new ClientVersions(100, 120, 130), versions);
        Assert.Equal(new ClientUpdate(ClientUpdateState.Behind, "110", 100, 120), ClientUpdate.Decide("110", versions));
        Assert.Equal(130UL, ClientUpdate.NewerBuild("110", versions));
    }

    [Theory]
    [InlineData("99", ClientUpdateState.BelowMinimum)]
    [InlineData("120", ClientUpdateState.Ok)]
    [InlineData("0", ClientUpdateState.Ok)]
    [InlineData("+99", ClientUpdateState.Ok)]
    public void Only_a_positive_build_below_a_level_is_behind(string build, ClientUpdateState state)
    {
        var versions = new ClientVersions(100, 120, 130);
        Assert.Equal(state, ClientUpdate.Decide(build, versions).State);
        Assert.Equal(ClientUpdateState.Ok, ClientUpdate.Decide(build, null!).State);
    }

    [Theory]
    [InlineData("[]", 0UL, 0UL, 0UL)]
    [InlineData("""{ "clientVersions": 5 }""", 0UL, 0UL, 0UL)]
    [InlineData("""{ "clientVersions": { "minimum": "100", "recommended": -1, "available": 130 } }""", 0UL, 0UL, 130UL)]
    [InlineData("""{ "clientVersions": { "minimum": 100, "available": "+130" } }""", 100UL, 0UL, 0UL)]
    public void Unreadable_versions_fail_open(string status, ulong minimum, ulong recommended, ulong available)
    {
        Assert.Equal(new ClientVersions(minimum, recommended, available), Versions(status));
    }

    [Theory]
    [InlineData("130", 130UL, null)]
    [InlineData("110", 0UL, null)]
    [InlineData("0", 130UL, null)]
    public void A_newer_build_is_named_only_when_this_one_is_behind_it(string build, ulong available, ulong? expected)
    {
        Assert.Equal(expected, ClientUpdate.NewerBuild(build, new ClientVersions(0, 0, available)));
    }

    static Dictionary<string, string> Headers() => new()
    {
        ["X-Gates-Build-ID"] = "2041",
        ["X-Gates-SHA256"] = new string('A', 64),
        ["X-Gates-Update-Priority"] = "mandatory",
        ["X-Gates-Release-Size"] = "1048576",
        ["X-Gates-Published-At"] = "2025-03-03T10:00:00.5Z",
        ["X-Gates-Release-Channel"] = "beta",
    };

    [Fact]
    public void An_update_manifest_reads_from_the_headers()
    {
        var manifest = WindowsUpdateManifest.Parse(Headers());
        Assert.Equal(new WindowsUpdateManifest("2041", 2041, new string('a', 64), WindowsUpdatePriority.Mandatory, 1048576,
            new DateTimeOffset(2025, 3, 3, 10, 0, 0, 500, TimeSpan.Zero), "beta"), manifest);
        Assert.True(manifest.IsNewerThan("2040"));
        Assert.False(manifest.IsNewerThan("dev"));
        var nightly = Headers();
        nightly["X-Gates-Release-Channel"] = "nightly";
        Assert.Null(WindowsUpdateManifest.Parse(nightly).Channel);
    }

    [Theory]
    [InlineData("X-Gates-Build-ID", "02041")]
    [InlineData("X-Gates-Build-ID", "0")]
    [InlineData("X-Gates-SHA256", "abc")]
    [InlineData("X-Gates-Update-Priority", "urgent")]
    [InlineData("X-Gates-Release-Size", "0")]
    [InlineData("X-Gates-Release-Size", "536870913")]
    [InlineData("X-Gates-Published-At", "2025-03-03T10:00:00+01:00")]
    [InlineData("X-Gates-Published-At", " ")]
    public void A_bad_header_refuses_the_update(string header, string value)
    {
        var headers = Headers();
        headers[header] = value;
        Assert.Throws<InvalidDataException>(() => WindowsUpdateManifest.Parse(headers));
    }

    [Theory]
    [InlineData(200UL, null, "150", null, true)]
    [InlineData(200UL, "stable", "300", "beta", true)]
    [InlineData(200UL, "stable", "300", "stable", false)]
    [InlineData(200UL, "beta", "200", "stable", false)]
    [InlineData(200UL, null, "dev", null, false)]
    public void A_newer_build_or_a_promotion_replaces_the_installed_one(ulong build, string? channel, string installed, string? installedChannel, bool replaces)
    {
        Assert.Equal(replaces, WindowsUpdateManifest.Replaces(build, channel, installed, installedChannel));
    }

    [Fact]
    public void Installs_wait_a_minute_and_retries_back_off()
    {
        var now = DateTimeOffset.Parse("2025-03-03T10:00:00Z", CultureInfo.InvariantCulture);
        Assert.Equal(now.AddMinutes(1), WindowsUpdatePolicy.InstallAt(WindowsUpdatePriority.Recommended, now));
        Assert.Equal(now.AddSeconds(30), WindowsUpdatePolicy.InstallAt(WindowsUpdatePriority.Recommended, now, now.AddSeconds(30)));
        Assert.Equal(now.AddMinutes(1), WindowsUpdatePolicy.InstallAt(WindowsUpdatePriority.Mandatory, now, now.AddHours(1)));
        Assert.Equal(new[] { 1d, 5, 15 }, new[] { 1, 2, 3 }.Select(failed => (WindowsUpdatePolicy.RetryAt(failed, now) - now).TotalMinutes));
        Assert.True(WindowsUpdatePolicy.ShouldInstall(now, now) && !WindowsUpdatePolicy.CanRetry(now.AddSeconds(1), now));
    }
}
