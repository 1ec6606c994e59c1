using System.Windows.Controls;
using Gates.Core;

namespace Gates.Desktop;

/// <summary>How a dashboard chore row is drawn: the primary row's filled button, a holding chore's
/// larger layout, the narrow page's stacked layout, the say-when and excuse links, the title size,
/// and the reminder plan's line when there is one.</summary>
internal sealed record ChoreRowLook(bool Primary, bool Holding, bool Narrow, bool Links, double TitleSize, string? PlanLine);

/// <summary>What a chore row's controls do. A row shows no plan link without <see cref="EditPlan"/>
/// and no remove button without <see cref="Remove"/>.</summary>
internal sealed class ChoreRowActions(
    Func<string, Button, Task> check,
    Func<string, Task> openChecklist,
    Func<ChoreOccurrence, Task> sayWhen,
    Func<ChoreOccurrence, Task> excuse,
    Func<Task> openTaskManager,
    Func<ChoreOccurrence, Task>? plan,
    Func<string, Button, Task>? removeTask)
{
    /// <summary>Checks the chore off; the button stands down while it runs.</summary>
    public Func<string, Button, Task> CheckOff { get; } = check;

    /// <summary>Opens the checklist at the chore, where its example photo is.</summary>
    public Func<string, Task> ShowExample { get; } = openChecklist;

    public Func<ChoreOccurrence, Task> SayWhen { get; } = sayWhen;

    public Func<ChoreOccurrence, Task> Excuse { get; } = excuse;

    public Func<Task> OpenTaskManager { get; } = openTaskManager;

    public Func<ChoreOccurrence, Task>? EditPlan { get; } = plan;

    public Func<string, Button, Task>? Remove { get; } = removeTask;
}
