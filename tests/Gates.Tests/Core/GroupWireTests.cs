using System.Text;
using System.Text.Json.Nodes;
using Gates.Core;

namespace Gates.Tests.Core;

public class GroupWireTests
{
    static readonly Uri Server = new("https://API.example:443/v1/policy");

    static string? Text(byte[]? body) => body is null ? null : Encoding.UTF8.GetString(body);

    static byte[] Bytes(string json) => Encoding.UTF8.GetBytes(json);

    [Fact]
    public void A_legacy_server_is_read_split_and_written_combined()
    {
        var wire = new GroupWire();
        var incoming = wire.Incoming(Server, Bytes("""
            { "windows": [ { "postures": { "play": "open", "socialVideo": "counted" }, "shutClusters": ["socialVideo", "school"], "cluster": "socialVideo" } ],
              "dayLimits": { "2025-03-03": { "socialVideo": 30, "video": 10 } } }
            """));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""
            { "windows": [ { "postures": { "play": "open", "social": "counted", "video": "counted" }, "shutClusters": ["social", "video", "school"], "cluster": "video" } ],
              "dayLimits": { "2025-03-03": { "video": 40 } }, "limitPools": { "video": "video", "social": "video" } }
            """), JsonNode.Parse(Text(incoming)!)), Text(incoming));
        Assert.Equal(GroupServerKind.Legacy, wire.Kind(Server));

        Assert.Equal("""{"cluster":"socialVideo","minutesUsedToday":{"play":1,"socialVideo":12},"heldGroups":["socialVideo"]}""",
            Text(wire.Outgoing(Server, Bytes("""{"cluster":"social","minutesUsedToday":{"social":5,"video":7,"play":1},"heldGroups":["social","video"]}"""))));
        Assert.Null(wire.Outgoing(Server, Bytes("""{"cluster":"play"}""")));
    }

    [Theory]
    [InlineData("""{"groups":[{"id":"social"}],"groupRoles":{}}""", GroupServerKind.Split, false)]
    [InlineData("""{"groups":[{"id":"play"}],"groupRoles":{}}""", GroupServerKind.Legacy, false)]
    [InlineData("""{"windows":[{"postures":{"socialVideo":"open"}}],"groups":[{"id":"social"}],"groupRoles":{}}""", GroupServerKind.Legacy, true)]
    [InlineData("""{"windows":[],"limitPools":{"social":"video"}}""", GroupServerKind.Split, true)]
    [InlineData("""{"windows":[{"postures":{"play":"open"}}],"groups":[{"id":"social"}]}""", null, false)]
    public void Policy_outranks_a_group_listing_when_detecting_a_server(string json, GroupServerKind? kind, bool fromPolicy)
    {
        Assert.Equal(kind is { } known ? ((GroupServerKind, bool)?)(known, fromPolicy) : null, GroupWire.Detect(JsonNode.Parse(json)));
    }

    [Theory]
    [InlineData("""{"clusterMaps":[{"cluster":"socialVideo","windowsExecutables":["a.exe","b.exe"]},{"cluster":"video","windowsExecutables":["b.exe"]}]}""",
        """{"clusterMaps":[{"cluster":"video","windowsExecutables":["b.exe","a.exe"]}]}""")]
    [InlineData("""{"groups":[{"id":"socialVideo"}],"groupRoles":{},"v":1}""", """{"v":1}""")]
    [InlineData("""{"groups":[{"id":"social"},{"id":"video"}],"groupRoles":{},"currentGroup":"socialVideo"}""",
        """{"groups":[{"id":"social"},{"id":"video"}],"groupRoles":{},"currentGroup":"video"}""")]
    [InlineData("""{"d":{"socialVideo":{"limit":30}}}""", """{"d":{"video":{"limit":30}}}""")]
    [InlineData("""{"d":{"socialVideo":{"noLimit":true}}}""", """{"d":{"social":{"noLimit":true},"video":{"noLimit":true}}}""")]
    public void Reading_from_a_legacy_server_splits_maps_pools_and_listings(string json, string expected)
    {
        Assert.Equal(expected, GroupWire.Read(JsonNode.Parse(json), GroupServerKind.Legacy)!.ToJsonString());
    }

    [Fact]
    public void Samples_of_one_day_are_combined_once_for_a_legacy_server()
    {
        const string samples = """{"samples":[{"dateKey":"d","group":"social","minutes":5},{"dateKey":"d","group":"video","minutes":7}]}""";
        Assert.Equal("""{"samples":[{"dateKey":"d","group":"socialVideo","minutes":12}]}""",
            GroupWire.Write(JsonNode.Parse(samples), GroupServerKind.Legacy)!.ToJsonString());
        Assert.Equal(samples, GroupWire.Write(JsonNode.Parse(samples), GroupServerKind.Split)!.ToJsonString());
    }

    [Fact]
    public void What_a_server_speaks_is_saved_per_origin_and_policy_is_not_overruled()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(folder.FullName, "kinds.json");
            var wire = new GroupWire(path);
            Assert.Null(wire.Incoming(Server, Bytes("""{"windows":[{"postures":{"social":"open","video":"open"}}]}""")));
            wire.Incoming(Server, Bytes("""{"groups":[{"id":"socialVideo"}],"groupRoles":{}}"""));

            var reloaded = new GroupWire(path);
            Assert.Equal(GroupServerKind.Split, reloaded.Kind(Server));
            Assert.Equal(GroupServerKind.Legacy, reloaded.Kind(new Uri("https://api.example:8443/")));
            Assert.Equal("https://api.example", GroupWire.Origin("https://api.example/v1"));
            const string held = """{"heldGroups":["socialVideo"]}""";
            Assert.Equal(held, reloaded.ReadSaved("https://api.example", held));
            Assert.Equal("""{"heldGroups":["social","video"]}""", reloaded.ReadSaved("http://other.example:8080", held));
        }
        finally
        {
            folder.Delete(true);
        }
    }

    [Fact]
    public void A_group_without_a_pool_is_its_own_and_fixed_groups_ignore_case()
    {
        Assert.Equal(("video", "play"), (Groups.LimitPool("socialVideo"), Groups.LimitPool("play")));
        Assert.True(AppGroups.IsAlwaysOpen("Essentials") && AppGroups.IsAlwaysShut("BANNED") && !AppGroups.IsAlwaysShut("play"));
    }
}
