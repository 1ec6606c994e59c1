/*
 * Decides when a closing schedule window can be snoozed, which app clusters a snooze would keep
 * open, and what a running snooze keeps in effect. Opportunity turns windows whose warning has
 * begun into close contexts, filters them with Eligible, past snooze history and Scope, then picks
 * the latest close. Source finds the window that is ending and Target finds the window active at
 * the close. Scope compares those with the device's current window. Continuation rebuilds the
 * window a running snooze keeps in effect, and Restores uses it per cluster.
 */
namespace Gates.Core;

public static class SnoozeRules
{
    public static bool Eligible(SnoozeCloseContext context, DateTimeOffset now, CompiledPolicy policy){
        // First case is a grace period after the close: with a close at 20:00 and 120 eligibility
        // seconds, eligibility runs from 20:00:00 up to, but not including, 20:02:00.
        if(context.CloseAt <= now && now < context.CloseAt.AddSeconds(policy.SnoozeEligibilitySeconds))return true;
            // Schedule snoozes remain valid only while the source zone is still in its eligibility warning.
            var source=Source(policy,context);return source is not null&&source.WarningStart<=now&&now<context.CloseAt;}

    /// <summary>
    /// Returns the source window's open clusters that the close would shut and that a snooze could
    /// therefore keep open.
    /// </summary>
    public static IReadOnlyList<string> Scope(SnoozeCloseContext context,DeviceStatus status,CompiledPolicy policy,DateTimeOffset now){
        var source=Source(policy,context);var current=status.Window;var target=Target(policy,context);
        // Any blocking condition yields an empty scope. Blocking conditions are: a missing window,
        // a source that forbids snoozes, locks the device or is chores-gated, a parent lock, a
        // chores gate without known task holds, or a device lock that is not scheduled downtime
        // relief.
        if(source is null||current is null||target is null||!source.SnoozeAllowed||source.DeviceLocked||
            source.PolicyGateReason==GateReason.Chores||ParentLocked(status,current)||ParentLocked(status,target)||
            ((current.PolicyGateReason==GateReason.Chores||target.PolicyGateReason==GateReason.Chores)&&status.ActualTaskHolds is null)||
            (target.DeviceLocked&&!ScheduledLockRelief(context,target))||(now>=context.CloseAt&&current.DeviceLocked&&!ScheduledLockRelief(context,current)))return [];
        // All three windows must share one grant, and now must fall inside the current window.
        if(context.Kind!="schedule"||source.End!=context.CloseAt||source.GrantId!=target.GrantId||source.GrantId!=current.GrantId||current.Start>now||now>=current.End)return [];
        // Always-open clusters count only when the target closes simple access and does not open
        // them. After the close, a cluster the current window already reopened is dropped. A
        // MinutesLeft result of zero also drops it.
        return source.Postures.Where(item=>item.Value.IsOpen&&
        !(AppGroups.IsAlwaysOpen(item.Key)&&(!target.SimpleAccessClosed||target.Postures.GetValueOrDefault(item.Key)?.IsOpen==true))&&
        !AppGroups.IsAlwaysShut(item.Key)&&item.Key!="tempo"&&
        (target.DeviceLocked||target.Postures.GetValueOrDefault(item.Key)?.IsOpen!=true)&&
        (now<context.CloseAt||current.DeviceLocked||current.Postures.GetValueOrDefault(item.Key)?.IsOpen!=true)&&
        status.ActualTaskHolds?.Contains(item.Key,StringComparer.OrdinalIgnoreCase)!=true&&
        policy.MinutesLeft(current with{Postures=source.Postures},item.Key,status.MinutesUsedToday)!=0).Select(item=>item.Key).ToArray();
    }

    public static SnoozeCloseContext? Opportunity(DeviceStatus status,string? cluster,DateTimeOffset now,CompiledPolicy policy)
    {
        // No offer while blocking is off or any snooze use covers now.
        if(!policy.DontBlock&&!(status.ActiveSnooze?.Until>now)&&!status.ActiveSnoozes.Any(use=>use.At<=now&&now<use.Until)&&
            !(status.SnoozeWeek?.SnoozesUsed.Any(use=>use.At<=now&&now<use.Until)??false))
        {
            IEnumerable<SnoozeCloseContext> contexts=policy.Windows.Where(window=>window.WarningStart<=now&&window.SnoozeAllowed).Select(
                window=>new SnoozeCloseContext("schedule",window.End,window.Id,window.Zone,null));
            // A close time inside any past, active or weekly use's At..Until span is skipped, so
            // each close can be snoozed once.
            var history=status.LocalSnoozeHistory.Concat(status.ActiveSnoozes).Concat(status.SnoozeWeek?.SnoozesUsed??Array.Empty<SnoozeUse>()).ToArray();
            return contexts.Where(context=>Eligible(context,now,policy)&&
                !history.Any(use=>use.At<=context.CloseAt&&context.CloseAt<=use.Until)&&
                (cluster is null?Scope(context,status,policy,now).Count>0:Scope(context,status,policy,now).Contains(cluster,StringComparer.OrdinalIgnoreCase)))
                .MaxBy(context=>context.CloseAt);
        }
        return null;
    }

    /// <summary>
    /// Tolerates a device lock only for ungranted, ungated downtime starting exactly at the close.
    /// </summary>
    static bool ScheduledLockRelief(SnoozeCloseContext context,ScheduleWindow window)=>context.Kind=="schedule"&&window.Zone=="downtime"&&window.Start==context.CloseAt&&window.GrantId is null&&window.PolicyGateReason is null;
    /// <summary>
    /// A zone closed by a parent (case-insensitive) or a pause-all grant in its effect phase.
    /// </summary>
    static bool ParentLocked(DeviceStatus status,ScheduleWindow window)=>status.ParentClosedZones.Contains(window.Zone,StringComparer.OrdinalIgnoreCase)||(window.GrantKind==GrantKind.PauseAll&&window.GrantPhase==GrantPhase.Effect);
    /// <summary>
    /// Prefers an exact id, zone and end match; otherwise, for schedule contexts, uses the zone's
    /// window ending at the close, or else the zone's window containing it.
    /// </summary>
    public static ScheduleWindow? Source(CompiledPolicy policy,SnoozeCloseContext context)=>
        policy.Windows.FirstOrDefault(window=>window.Id==context.WindowId&&window.Zone==context.Zone&&window.End==context.CloseAt)??
        policy.Windows.FirstOrDefault(window=>window.Zone==context.Zone&&(context.Kind=="schedule"?window.End==context.CloseAt:window.Start<=context.CloseAt&&context.CloseAt<window.End));
    public static ScheduleWindow Target(CompiledPolicy policy,SnoozeCloseContext context)=>policy.ActiveWindow(context.CloseAt);

    public static ScheduleWindow? Continuation(DeviceStatus status,DateTimeOffset now,CompiledPolicy policy){
        var active=status.ActiveSnooze;var window=status.Window;
        // Needs an in-progress schedule snooze, blocking on, no parent lock, and known task holds
        // under a chores gate.
        if(active is null||window is null||active.Use.At>now||now>=active.Until||active.Use.CloseContext is not{Kind:"schedule"}context||ParentLocked(status,window)||policy.DontBlock||
            (window.PolicyGateReason==GateReason.Chores&&status.ActualTaskHolds is null))return null;
        // The window stored with the snooze wins over re-resolving from the current policy.
        var source=active.SourceWindow??Source(policy,context);
        if(source is null||source.End!=context.CloseAt||source.Zone!=context.Zone||!source.SnoozeAllowed||source.DeviceLocked||source.PolicyGateReason==GateReason.Chores||source.GrantId!=window.GrantId)return null;
        // Before the close, only the still-running source window is returned, unchanged.
        if(now<context.CloseAt)return window.Zone==source.Zone&&window.End==context.CloseAt?window:null;
        // After the close, a locking window is overridden only when it is plain downtime relief.
        if(window.DeviceLocked&&(!ScheduledLockRelief(context,active.TargetWindow??window)||window.Zone!="downtime"||window.GrantId is not null||window.PolicyGateReason is not null))return null;
        var postures=new Dictionary<string,Posture>(source.Postures);var simpleAccessClosed=source.SimpleAccessClosed;
        var target=active.TargetWindow;
        // Inside the window the snooze targeted, a cluster whose underlying posture changed since
        // then takes the current posture, or Shut when absent. A change to simple access cancels
        // the continuation.
        if(target is not null&&SameDatedWindow(window,target)){
            if(target.SimpleAccessClosed!=window.SimpleAccessClosed)return null;
            var targetPostures=target.UnderlyingPostures??target.Postures;var currentPostures=window.UnderlyingPostures??window.Postures;
            foreach(var cluster in postures.Keys.ToArray())
                if(targetPostures.GetValueOrDefault(cluster)!=currentPostures.GetValueOrDefault(cluster)){
                    postures[cluster]=window.Postures.GetValueOrDefault(cluster)??Posture.Shut;
                    if(AppGroups.IsAlwaysOpen(cluster))simpleAccessClosed=window.SimpleAccessClosed;
                }
        }
        // Current window, unlocked, carrying the merged postures and a recomputed shut list.
        return window with{DeviceLocked=false,Postures=postures,ShutClusters=postures.Where(item=>!item.Value.IsOpen).Select(item=>item.Key).ToArray(),SimpleAccessClosed=simpleAccessClosed};
    }
    static bool SameDatedWindow(ScheduleWindow left,ScheduleWindow right)=>left.Id==right.Id||(left.Zone==right.Zone&&left.Start==right.Start&&left.End==right.End);

    public static bool Restores(DeviceStatus status,string cluster,DateTimeOffset now,CompiledPolicy policy){
        var continuation=Continuation(status,now,policy);
        // True only when the continuation opens the cluster with minutes left, and the current
        // window locks the device or shuts that cluster.
        if(continuation?.Postures.GetValueOrDefault(cluster)?.IsOpen==true&&policy.MinutesLeft(continuation,cluster,status.MinutesUsedToday)!=0
            &&status.Window is{} window&&status.ActualTaskHolds?.Contains(cluster,StringComparer.OrdinalIgnoreCase)!=true
            &&(window.PolicyGateReason!=GateReason.Chores||window.Postures.GetValueOrDefault(cluster)?.IsOpen==true))
            return window.DeviceLocked||window.Postures.GetValueOrDefault(cluster)?.IsOpen!=true;
        return false;
    }
}
