/*
 * Holds one scheduled window for a zone as an immutable record: its times, device lock, postures,
 * shut clusters and snooze flag, plus optional init-only grant and gate details.
 */
using System;
using System.Collections.Generic;

namespace Gates.Core;

public sealed record ScheduleWindow(
    string Id,
    string Zone,
    string ZoneName,
    string TemplateId,
    string DateKey,
    DateTimeOffset Start,
    DateTimeOffset End,
    DateTimeOffset WarningStart,
    bool DeviceLocked,
    IReadOnlyDictionary<string, Posture> Postures,
    IReadOnlyList<string> ShutClusters,
    bool SnoozeAllowed)
{
    /// <summary>
    /// Unset init properties keep their defaults: null, false, or the enum's zero value.
    /// </summary>
    public string? GrantId { get; init; }
    public GrantKind? GrantKind { get; init; }
    public GrantPhase? GrantPhase { get; init; }
    public GateReason? PolicyGateReason { get; init; }
    public IReadOnlyDictionary<string, Posture>? UnderlyingPostures { get; init; }
    public GateMode GateMode { get; init; }
    public bool SimpleAccessClosed { get; init; }
    public IReadOnlyList<string>? ChoreWillHold { get; init; }
}
