using Gates.Core;

namespace Gates.Desktop;

/// <summary>The app in front: the core's display identity of its process, and the process it was
/// read from (for its icon, and to check that a switch landed on it).</summary>
public sealed record ForegroundApp(ForegroundIdentity Identity, int ProcessId)
{
    public string Name => Identity.Name;
    public string Publisher => Identity.Publisher;
    public string Executable => Identity.Executable;
}

/// <summary>One open window the gate may switch to, with the app that owns it.</summary>
internal sealed record AppWindowChoice(int Id, nint Window, uint WindowProcessId, ForegroundApp App)
{
    public string Name => App.Name;

    /// <summary>What the service is asked to classify: the candidate the allowed list answers by id.</summary>
    public AppChoiceCandidate Candidate => new(Id, App.Name, App.Publisher, App.Executable);

    // The picker lists choices by name.
    public override string ToString() => Name;
}
