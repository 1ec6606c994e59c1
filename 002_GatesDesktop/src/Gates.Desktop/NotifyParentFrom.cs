namespace Gates.Desktop;

/// <summary>Where "Notify a parent" was opened from: the gate, the chore gate's note, or an app
/// that is still open.</summary>
public enum NotifyParentFrom
{
    Gate,
    ChoreGate,
    WhileOpen,
}
