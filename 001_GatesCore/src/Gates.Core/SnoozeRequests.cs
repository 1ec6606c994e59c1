/*
 * Builds a pending snooze request, as a string-keyed dictionary, for one cluster of the device's
 * current snooze offer. The request reuses the close context found by SnoozeRules.Opportunity at
 * server time.
 */
namespace Gates.Core;

public static class SnoozeRequests
{
    public static IReadOnlyDictionary<string,object?> Create(DashboardSnapshot snapshot,string cluster)
    {
        // Throws when no offer covers the cluster now.
        var context=(SnoozeRules.Opportunity(snapshot.Current,cluster,snapshot.ServerTime,snapshot.Policy)??
            throw new InvalidOperationException("The snooze offer ended"))with{Cluster=cluster};
        return new Dictionary<string,object?>{
            ["id"]="request_"+Guid.NewGuid().ToString("N"),["kidID"]=snapshot.Policy.KidId,["deviceID"]=snapshot.DeviceId,
            ["at"]=snapshot.ServerTime,["kind"]="snooze",["state"]="pending",["zone"]=context.Zone,["cluster"]=cluster,
            ["snoozesUsedToday"]=snapshot.Current.SnoozeWeek?.SnoozesUsed.Count??snapshot.Current.SnoozesUsed,["closeContext"]=context};
    }
}
