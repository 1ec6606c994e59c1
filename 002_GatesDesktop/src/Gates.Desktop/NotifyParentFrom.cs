namespace Gates.Desktop;

/// <summary>Where "Notify a parent" was opened from: the countdown tile, the gate, the chore gate's
/// note, or an app that is still open.</summary>
public enum NotifyParentFrom
{
    Tile,
    Gate,
    ChoreGate,
    WhileOpen,
}
