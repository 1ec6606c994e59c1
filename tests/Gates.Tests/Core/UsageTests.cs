using System.Globalization;
using System.Text.Json;
using Gates.Core;

namespace Gates.Tests.Core;

public class UsageTests
{
    static readonly DateTimeOffset Start = DateTimeOffset.Parse("2025-03-03T10:00:00Z", CultureInfo.InvariantCulture);

    [Fact]
    public void Beacons_are_coalesced_kept_on_disk_and_sent_in_spaced_batches()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var now = Start;
            var path = Path.Combine(folder.FullName, "beacons.json");
            var queue = new UsageBeaconQueue(path, () => now);
            Assert.Equal([true, false, false], new[] { UsageBeacons.WindowOpen, UsageBeacons.WindowOpen, "Pc.Window" }.Select(queue.Record));
            now += TimeSpan.FromSeconds(31);
            Assert.True(queue.Record(UsageBeacons.WindowOpen) && queue.Record(UsageBeacons.TrayOpen));

            var reopened = new UsageBeaconQueue(path, () => now);
            var batch = reopened.NextBatch();
            Assert.Equal("""{"beacons":[{"feature":"pc.window.open","at":"2025-03-03T10:00:00Z"},{"feature":"pc.window.open","at":"2025-03-03T10:00:31Z"},{"feature":"pc.tray.open","at":"2025-03-03T10:00:31Z"}]}""",
                JsonSerializer.Serialize(UsageBeacons.Body(batch)));

            reopened.Acknowledge(batch);
            reopened.Record(UsageBeacons.GateShown);
            Assert.Equal((1, 0), (reopened.Count, reopened.NextBatch().Count));
            now += UsageBeaconQueue.MinimumInterval;
            Assert.Single(reopened.NextBatch());
            reopened.Pause(TimeSpan.FromHours(1));
            Assert.Empty(reopened.NextBatch());
            now += UsageBeacons.MaxAge + TimeSpan.FromMinutes(1);
            Assert.Equal(0, new UsageBeaconQueue(path, () => now).NextBatch().Count + reopened.NextBatch().Count + reopened.Count);
        }
        finally
        {
            folder.Delete(true);
        }
    }

    [Theory]
    [InlineData("pc.own-cover.shown", true)]
    [InlineData("PC.window", false)]
    [InlineData(null, false)]
    [InlineData("a123456789012345678901234567890123456789012345678", false)]
    public void Beacon_features_are_short_lowercase_names(string? feature, bool valid)
    {
        Assert.Equal(valid, UsageBeacons.IsValidFeature(feature));
    }

    [Fact]
    public void Observed_sessions_keep_the_first_publisher_and_split_time_by_hour()
    {
        var first = AppUsage.Observe(null, "Minecraft", "", "play", 90, hour: 9);
        var second = AppUsage.Observe(first, "Minecraft", "Mojang", "play", 60, exe: "javaw.exe", hour: 9);
        var third = AppUsage.Observe(second, "Minecraft", "Other", "play", 30, label: "Realms", hour: 24);
        Assert.Equal(("Mojang", 180L, "javaw.exe", "Realms", 150L), (third.Publisher, third.Seconds, third.Exe, third.Label, third.HourSeconds![9]));
        Assert.Equal("javaw.exe/Realms", LocalAppUsage.Key(third.Name, third.Exe, third.Label));
        Assert.Equal("Minecraft", LocalAppUsage.Key("Minecraft", "javaw.exe", null));

        Assert.Equal(new Dictionary<int, int> { [9] = 2 }, AppUsage.HourMinutes(AppUsage.Observe(third, "Minecraft", "", "play", 40, hour: 10)));
        Assert.Equal(new Dictionary<int, int> { [8] = 2 }, AppUsage.HourMinutes(new("Edge", "", "other", 120, HourSeconds: new Dictionary<int, long> { [8] = 600, [30] = 600 })));
        Assert.Null(AppUsage.HourMinutes(AppUsage.Observe(null, "Edge", "", "other", 59, hour: 9)));
    }

    [Fact]
    public void The_timeline_joins_server_and_local_apps_by_client_and_never_goes_below_the_server()
    {
        AppUsageSummary[] server = [new("Edge", "Microsoft", 10), new("edge", "", 12), new("Roblox", "Roblox", 15), new("Paint", "", 4)];
        LocalAppUsage[] local = [new("Roblox", "Roblox Corp", "play", 600), new("msedge", "Microsoft", "other", 1200, "msedge.exe", "YouTube"), new("Paint", "Microsoft", "create", 59)];
        Assert.Equal([new("YouTube", "Microsoft", 20), new("Roblox", "Roblox", 15), new("edge", "", 12), new AppUsageSummary("Paint", "Microsoft", 4)],
            AppUsage.Merge(server, local));
    }

    [Theory]
    [InlineData(60, 30, 20, 15, 35, 25)]
    [InlineData(60, 30, 10, 15, 30, 30)]
    [InlineData(20, 30, 20, 15, 35, 0)]
    public void Only_device_minutes_beyond_the_accepted_ones_add_to_household_use(int budget, int household, int device, int accepted, int used, int remaining)
    {
        Assert.Equal((used, remaining), (UsageMath.EffectiveUsed(household, device, accepted), UsageMath.Remaining(budget, household, device, accepted)));
    }

    [Fact]
    public void A_frame_host_stands_for_its_app_and_missing_metadata_falls_back()
    {
        Assert.Equal([22, 10, 10], new[] { ("ApplicationFrameHost", new[] { 10, 22 }), ("applicationframehost", new[] { 10 }), ("notepad", new[] { 22 }) }
            .Select(item => ForegroundIdentity.ResolveProcessId(10, item.Item1, item.Item2)));
        Assert.Equal(new ForegroundIdentity("Notepad", "Microsoft", "notepad.exe"), ForegroundIdentity.Read("notepad", () => ("Notepad", "Microsoft")));
        Assert.Equal(new ForegroundIdentity("notepad", "", "notepad.exe"), ForegroundIdentity.Read("notepad", () => (" ", null!)));
        Assert.Equal(new ForegroundIdentity("notepad", "", "notepad.exe"), ForegroundIdentity.Read("notepad", () => throw new InvalidOperationException()));
    }

    [Theory]
    [InlineData("\"C:\\Program Files\\Java\\bin\\javaw.exe\" -Xmx1G -jar \"C:\\Games\\SlayTheSpire\\desktop-1.0.jar\"", null, "Slay the Spire")]
    [InlineData("javaw.exe -cp lib.jar -jar mts-launcher.jar --debug", "C:\\Steam\\SlayTheSpire\\jre\\bin\\javaw.exe", "Slay the Spire")]
    [InlineData("javaw.exe -jar C:\\Games\\SlayTheSpire\\other.jar", null, null)]
    [InlineData("javaw.exe -cp C:\\Games\\SlayTheSpire\\desktop-1.0.jar com.megacrit.Main", null, null)]
    [InlineData("javaw.exe -jar C:\\Games\\Other\\desktop-1.0.jar", null, null)]
    [InlineData(null, null, null)]
    public void A_java_host_is_named_by_its_launcher_jar(string? commandLine, string? imagePath, string? program)
    {
        Assert.Equal(program, HostCommandLines.JavaProgram(commandLine, imagePath));
    }

    [Theory]
    [InlineData("python.exe -m idlelib", "IDLE (Python)")]
    [InlineData("pythonw.exe -E -m thonny", "Thonny")]
    [InlineData("\"C:\\Python312\\pythonw.exe\" \"C:\\Python312\\Lib\\idlelib\\idle.pyw\" -n", "IDLE (Python)")]
    [InlineData("python.exe -u script.py idle.pyw", null)]
    [InlineData("python.exe -m pip", null)]
    [InlineData(null, null)]
    public void A_python_host_is_named_by_its_module_or_script(string? commandLine, string? program)
    {
        Assert.Equal(program, HostCommandLines.PythonProgram(commandLine));
    }
}
