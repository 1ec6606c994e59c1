using System.Text.Json;

namespace Gates.Desktop.Testing;

// One queued UI test request: its steps run in order against the live windows.
public sealed record UiRequest(string Id, string SessionId, UiStep[] Steps);

public sealed record UiStep(
    string Action,
    Selector? Window = null,
    Selector? Target = null,
    int? TimeoutMs = null,
    int? Milliseconds = null,
    string? Value = null,
    int? Width = null,
    int? Height = null,
    double? Percent = null,
    string? Property = null,
    JsonElement? Expected = null);

// A window is chosen by automation id or name; a control also by CSS inside an embedded page.
public sealed record Selector(string? AutomationId = null, string? Name = null, string? Css = null);
