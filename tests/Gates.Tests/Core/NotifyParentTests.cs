using Gates.Core;

namespace Gates.Tests.Core;

public class NotifyParentTests
{
    [Fact]
    public void The_ask_is_cleaned_into_the_request_body()
    {
        var ask = new NotifyParentAsk(20, [NotifyReason.WrongGroup, NotifyReason.Homework], " Need it\r\nfor maths\u0007 ", "school", " Calc\u0001 ", @"C:\Apps\calc.exe", "play");
        var body = ask.Body("request_1", "kid-1", "pc-1", new DateTimeOffset(2025, 3, 3, 16, 0, 0, TimeSpan.Zero), "free", 1);
        Assert.Equal(("request_1", "kid-1", "pc-1", "2025-03-03T16:00:00.000Z", "snooze", "pending", 1, "free", "play", 20),
            (body["id"], body["kidID"], body["deviceID"], body["at"], body["kind"], body["state"], body["snoozesUsedToday"], body["zone"], body["cluster"], body["minutes"]));
        Assert.Equal(["homework", "wrongGroup"], (string[])body["reasons"]!);
        Assert.Equal(("Need it\nfor maths", "school", "Calc", "calc.exe"), (body["note"], body["suggestedGroup"], body["appName"], body["appExe"]));
    }

    [Fact]
    public void An_unnamed_app_drops_the_wrong_group_reason_and_a_time_ask_needs_a_group()
    {
        var cleaned = new NotifyParentAsk(null, [NotifyReason.WrongGroup, NotifyReason.MidMatch], new string('x', 300), "school", null, "unknown.exe", "tempo").Clean();
        Assert.Equal([NotifyReason.MidMatch], cleaned.Reasons);
        Assert.Equal((200, null, null, null, true), (cleaned.Note!.Length, cleaned.AppExe, cleaned.SuggestedGroup, cleaned.Cluster, cleaned.IsNote));
        Assert.Throws<ArgumentException>(() => new NotifyParentAsk(5, [], null, null, null, null, "tempo").Clean());
        Assert.Throws<ArgumentException>(() => new NotifyParentAsk(0, [], null, null, null, null, "play").Body("r", "k", "d", DateTimeOffset.UnixEpoch, "", 0));
    }

    [Fact]
    public void Reasons_keys_picks_and_request_ids_follow_the_machine_spelling()
    {
        Assert.Equal([NotifyReason.Homework, NotifyReason.MidMatch, NotifyReason.WrongGroup], Enum.GetValues<NotifyReason>().Select(NotifyParentAsk.ReasonKey).Select(key => NotifyParentAsk.ParseReason(key)!.Value));
        Assert.Null(NotifyParentAsk.ParseReason("bored"));
        Assert.Equal(("play", null), (NotifyParentAsk.PreTicked("play"), NotifyParentAsk.PreTicked("tempo")));
        Assert.Equal((null, "video", "play"), (NotifyParentAsk.PickToSend("play", "play", true), NotifyParentAsk.PickToSend("video", "play", true), NotifyParentAsk.PickToSend("play", "play", false)));
        Assert.True(NotifyParentAsk.IsValidRequestId("request_" + Guid.NewGuid().ToString("N")));
        Assert.False(NotifyParentAsk.IsValidRequestId("request_" + Guid.NewGuid().ToString("N").ToUpperInvariant()));
    }
}
