using Gates.Core;

namespace Gates.Tests.Core;

public class ScreenTimeTests
{
    const string Report = """
        { "today": "2025-03-03",
          "totals": { "devices": [ { "deviceID": "pc-1", "minutes": 50 }, { "deviceID": "ipad-1", "minutes": 95 },
                                   { "deviceID": "phone-1", "minutes": 5 }, { "deviceID": "tv-1", "minutes": 20 },
                                   { "deviceID": "odd", "minutes": 12.5 }, { "minutes": 9 } ] },
          "devices": [ { "id": "m-sam", "name": "Sam's PC", "deviceIDs": ["pc-1"] },
                       { "id": "m-mum", "name": "Mum", "deviceIDs": ["ipad-1", "phone-1"] },
                       { "id": "tv-1", "name": "TV" },
                       { "id": "m-none", "deviceIDs": ["odd"] } ] }
        """;

    static readonly AppUsageSummary[] Apps = [new("Minecraft", "Mojang", 30), new("Edge", "Microsoft", -5)];

    [Fact]
    public void A_report_gives_each_member_the_minutes_of_their_own_devices_and_the_card_lists_them()
    {
        var totals = ScreenTimeTotals.Parse(Report, "kid-1", "pc-1");
        Assert.Equal(
            [new ScreenTimeDevice("Sam's PC", 50, true), new("Mum", 100, false), new("TV", 20, false), new("", 0, false)],
            totals.Devices);
        Assert.Equal(("kid-1", "2025-03-03"), (totals.KidId, totals.Today));
        Assert.DoesNotContain(ScreenTimeTotals.Parse(Report, "kid-1", null).Devices, device => device.ThisDevice);

        // The larger of this PC's own count and the report's stands; nameless members are left out.
        Assert.Equal([("Sam's PC", "50 min"), ("Mum", "1 h 40 min"), ("TV", "20 min")], ScreenTimeCard.Lines(Apps, totals, "2025-03-03"));
    }

    [Fact]
    public void Without_todays_report_the_card_shows_only_this_pc()
    {
        var yesterday = ScreenTimeTotals.Parse(Report, "kid-1", "pc-1");
        Assert.Equal([("Sam's PC", "30 min")], ScreenTimeCard.Lines(Apps, yesterday, "2025-03-04"));
        Assert.Equal([("This PC", "Not known yet")], ScreenTimeCard.Lines([], null, "2025-03-04"));
    }
}
