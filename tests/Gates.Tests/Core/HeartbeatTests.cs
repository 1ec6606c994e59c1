using Gates.Core;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Core;

public class HeartbeatTests
{
    [Fact]
    public void A_heartbeat_moves_the_snapshot_to_the_server_day_and_usage()
    {
        var response = HeartbeatProtocol.Parse("""
            { "ledger": { "dateKey": "2025-03-04", "minutesUsedToday": { "Video": 12, "odd": "x" } },
              "acceptedDayMinutes": { "2025-03-03": { "video": 30 }, "2025-03-04": { "video": 12 } },
              "serverTime": "2025-03-04T15:30:00Z", "policyVersion": "v8" }
            """);
        Assert.Equal(("2025-03-04", At("15:30", 4), "v8", 12), (response.DateKey, response.ServerTime, response.PolicyVersion, response.MinutesUsedToday["video"]));
        Assert.False(response.MinutesUsedToday.ContainsKey("odd"));
        var snapshot = Snapshot(At("16:00")).WithHeartbeat(response);
        Assert.Equal(("2025-03-04", "w3", At("15:30", 4)), (snapshot.DateKey, snapshot.Current.Window!.Id, snapshot.ServerTime));
        Assert.Equal(12, snapshot.MinutesUsedToday["video"]);

        var ledger = new UsageLedger();
        ledger.Accept(response.AcceptedDayMinutes);
        ledger.Accept(new Dictionary<string, IReadOnlyDictionary<string, int>> { ["2025-03-03"] = new Dictionary<string, int> { ["video"] = 20 } });
        Assert.Equal(30, ledger.Accepted[new UsageKey("2025-03-03", "video")]);
        Assert.Empty(HeartbeatProtocol.Parse("""{ "ledger": { "dateKey": "d" }, "acceptedDayMinutes": [], "serverTime": "2025-03-04T15:30:00Z", "policyVersion": "v" }""").MinutesUsedToday);
    }

    [Fact]
    public void The_ledger_counts_positive_time_only()
    {
        var ledger = new UsageLedger();
        var key = new UsageKey("2025-03-03", "video");
        ledger.Record(key, TimeSpan.FromSeconds(90));
        ledger.Record(key, TimeSpan.FromSeconds(-30));
        ledger.Record(key, TimeSpan.FromSeconds(45));
        Assert.Equal((135L, 2, 2), (ledger.Seconds(key), ledger.Minutes(key), ledger.Counters[key]));
        ledger.Restore(key, -5, -1, 600);
        Assert.Equal((0L, 0, 10), (ledger.Seconds(key), ledger.Accepted[key], ledger.SystemMinutes(key)));
    }
}
