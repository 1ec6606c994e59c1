namespace Gates.Desktop.Testing;

// One command from the testing relay. Target is raw selector text: "window/control", "window/"
// or "control"; each part is an automation id or "name:<name>", and a control may be "css:<selector>".
public sealed record RelayCommand(
    long Sequence,
    string Action,
    string Target = "",
    string? Value = null,
    double? Percent = null,
    int? Width = null,
    int? Height = null,
    bool ErrorsOnly = false,
    RelayCapture? Capture = null)
{
    private static readonly string[] Actions =
    [
        "openLink", "prompt", "log", "back", "dismiss", "capture", "inspect", "click", "invoke",
        "type", "setValue", "scroll", "read", "screenshot", "resize", "wait", "assert",
    ];

    public void Validate()
    {
        if (!Actions.Contains(Action))
        {
            throw new InvalidOperationException($"The relay action \"{Action}\" is not known.");
        }
    }

    public UiStep ToStep(Selector window, Selector? target) =>
        new(Action, window, target, Value: Value, Width: Width, Height: Height, Percent: Percent);

    public static (Selector? Window, Selector? Target) Selectors(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return (null, null);
        }
        var slash = raw.StartsWith("css:", StringComparison.Ordinal) ? -1 : raw.IndexOf('/');
        return slash < 0 ? (null, Part(raw)) : (Part(raw[..slash]), Part(raw[(slash + 1)..]));
    }

    private static Selector? Part(string text) => text.Trim() switch
    {
        "" => null,
        var css when css.StartsWith("css:", StringComparison.Ordinal) => new Selector(Css: css[4..]),
        var name when name.StartsWith("name:", StringComparison.Ordinal) => new Selector(Name: name[5..]),
        var id => new Selector(id),
    };
}
