/*
 * Opens the notify-parent flow for the held app, with a scope taken from the current response.
 */
using System.Windows;
using Gates.Core;

namespace Gates.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The decision's scope is used unless the reason is Chores or the scope is null or "device";
    /// otherwise the current cluster is used, which may be null.
    /// </summary>
    void RequestNotifyParent(object sender, NotifyParentFrom from) =>
        OpenNotifyParent(from, _heldApp,
            (_response?.Decision is { } d && d.Reason != GateReason.Chores && d.Scope is { } scope && scope != "device" ? scope : null)
            ?? _response?.CurrentCluster);
}
