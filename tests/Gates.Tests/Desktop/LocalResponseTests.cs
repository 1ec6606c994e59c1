using Gates.Core;
using Gates.Desktop;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Desktop;

public class LocalResponseTests
{
    static readonly DashboardSnapshot Kid = Snapshot(At("16:00"));

    static LocalResponse Response(DashboardSnapshot? snapshot, bool paired = true, bool own = false) =>
        new(true, null, snapshot, null, paired, null, null, null, null, null, null, ProtectionMode.Active, OwnMode: own);

    [Theory]
    [InlineData("first answer", false)]
    [InlineData("paired after being unpaired", false)]
    [InlineData("same account", false)]
    [InlineData("answer without a snapshot", false)]
    [InlineData("pairing lost", true)]
    [InlineData("own mode switched", true)]
    [InlineData("other device", true)]
    [InlineData("other kid", true)]
    [InlineData("other device than the last shown", true)]
    public void ReplacesAccount_when_pairing_mode_device_or_kid_changes(string change, bool replaces)
    {
        var paired = Response(Kid);
        var otherDevice = Response(Kid with { DeviceId = "pc-2" });
        (LocalResponse incoming, LocalResponse? previous, DashboardSnapshot? shown) = change switch
        {
            "first answer" => (paired, null, null),
            "paired after being unpaired" => (otherDevice, Response(null, paired: false), null),
            "same account" => (paired, paired, null),
            "answer without a snapshot" => (Response(null), paired, null),
            "pairing lost" => (Response(null, paired: false), paired, null),
            "own mode switched" => (Response(Kid, own: true), paired, null),
            "other device" => (otherDevice, paired, null),
            "other kid" => (Response(Kid with { Policy = Kid.Policy with { KidId = "kid-2" } }), paired, null),
            _ => (otherDevice, Response(null), Kid),
        };
        Assert.Equal(replaces, incoming.ReplacesAccount(previous, shown));
    }
}
