using System.Text.Json;
using Gates.Core;
using static Gates.Tests.Core.PolicyFixture;

namespace Gates.Tests.Core;

public class NoticeTests
{
    [Fact]
    public void A_task_due_choice_becomes_a_request()
    {
        Assert.Equal([new(SendTaskDueKind.Now, At("12:00")), new(SendTaskDueKind.BeforeZone, At("17:00"), "downtime", "Downtime"), new SendTaskDue(SendTaskDueKind.InAnHour, At("13:00"))],
            SendTask.Choices(Policy.Windows, At("12:00"), "UTC"));
        Assert.Equal("bedtime", SendTask.Choices(Policy.Windows, At("16:50"), "UTC")[1].Zone);
        Assert.Equal(2, SendTask.Choices(Policy.Windows, At("20:00"), "UTC").Count);
        var due = SendTask.Choices(Policy.Windows, At("12:00"), "UTC");
        Assert.Equal(new OwnTaskRequest("own-s1", "Feed cat", null, "downtime", "s1"), SendTask.Request(" Feed cat ", due[1], At("12:00"), "UTC", "s1"));
        Assert.Equal(new OwnTaskRequest("own-s2", "Feed cat", "13:00", null, "s2"), SendTask.Request("Feed cat", due[2], At("12:00"), "UTC", "s2"));
        Assert.Equal("23:59", SendTask.DueClock(new(SendTaskDueKind.InAnHour, At("00:30", 4)), At("23:30"), "UTC"));
    }

    [Theory]
    [InlineData("""{"id":"own-1","requestId":"r1","title":" Bins ","dueZone":"dinner"}""", true)]
    [InlineData("""{"id":"own-1","requestId":"r1","title":"Bins","dueTime":"18:30"}""", true)]
    [InlineData("""{"id":"own-1","requestId":"r1","title":"Bins","dueTime":"18:30","dueZone":"dinner"}""", false)]
    [InlineData("""{"id":"own-1","requestId":"r1","title":"Bins","dueZone":"party"}""", false)]
    [InlineData("""{"id":"own-1","requestId":"r1","title":"Bins","dueTime":"6pm"}""", false)]
    [InlineData("""{"id":"own 1","requestId":"r1","title":"Bins","dueTime":"18:30"}""", false)]
    [InlineData("""{"id":"own-1","requestId":"r1","title":"  ","dueTime":"18:30"}""", false)]
    [InlineData("""[]""", false)]
    public void Reading_a_task_rejects_a_malformed_one(string json, bool valid)
    {
        using var document = JsonDocument.Parse(json);
        var task = SendTask.Read(document.RootElement);
        Assert.Equal(valid, task is not null);
        if (valid) Assert.Equal("Bins", task!.Title);
    }

    [Fact]
    public void Sent_tasks_and_held_bounties_give_notices()
    {
        var snapshot = Snapshot(At("16:00"), Chore("cat", "16:30") with { Sent = true, SentBy = "Mum" }, Chore("bins", "16:30") with { Sent = true, State = ChoreState.Done }, Chore("own", "16:30"))
            with { Bounties = new(3, [new HeldBounty("b1", "Wash car", At("16:10")), new HeldBounty("b2", "Tidy", At("18:00")), new HeldBounty("b3", "Lawn", At("18:00"), At("15:00"), "Edges")]) };
        var sent = Assert.Single(SendTask.Notices(snapshot));
        Assert.Equal(("sent/2025-03-03/cat", At("16:00"), GatesCopy.SendTask.SentTitle("Mum"), false), (sent.Key, sent.At, sent.Title, sent.DueSoon));
        Assert.Equal(GatesCopy.SendTask.SentBody("cat", GatesCopy.ChoreDue(At("16:30"), "UTC")), sent.Body);
        Assert.Equal(GatesCopy.SendTask.DueNow, SendTask.When(snapshot.Chores[0], At("16:30"), "UTC"));
        var bounties = BountyNotices.For(snapshot);
        Assert.Equal(["bounty/b1/dueSoon/" + At("16:10").ToUnixTimeSeconds(), "bounty/b3/returned/" + At("15:00").ToUnixTimeSeconds()], bounties.Select(notice => notice.Key));
        Assert.Equal((true, GatesCopy.BountyDueSoon("Wash car", At("16:10"), "UTC", 10), GatesCopy.BountyTrayLine(10, "16:10")), (bounties[0].DueSoon, bounties[0].Body, bounties[0].TrayLine));
        Assert.Equal((false, GatesCopy.BountyReturned("Edges")), (bounties[1].DueSoon, bounties[1].Body));
    }

    [Fact]
    public void The_tray_tells_the_newest_due_reminder_once_and_a_bundle_as_one()
    {
        DeviceReminder Reminder(string id, string at, string? bundle = null) => new(id, "chore", At(at), "2025-03-03", [id], id, id + " body") { BundleId = bundle, DueAt = At("17:00") };
        List<DeviceReminder> reminders = [Reminder("a", "15:00"), Reminder("b", "16:00", "x"), Reminder("c", "16:00", "x"), Reminder("d", "18:00")];
        var seen = new HashSet<string>();
        var told = ReminderDelivery.TakeLatestUnseen(reminders, seen, At("16:30"), "UTC")!;
        Assert.Equal((GatesCopy.Bundle.Soon([reminders[1], reminders[2]], "UTC"), "x"), ((told.Title, told.Body), told.BundleKey));
        Assert.Equal(["a", "x"], seen.Order());
        Assert.Null(ReminderDelivery.TakeLatestUnseen(reminders, seen, At("16:30"), "UTC"));
        Assert.Same(reminders[3], ReminderDelivery.TakeLatestUnseen(reminders, seen, At("18:00"), "UTC"));
    }
}
