using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Wpf;
using WinApplication = System.Windows.Application;

namespace Gates.Desktop.Testing;

// Runs one UI test step against the app's live windows on the WPF dispatcher. A step writes
// what it saw into "<index>-<action>.json" (or ".jpg") in the given directory and returns those names.
// A control is found by automation id (else x:Name) or name, or by CSS inside the window's web page.
internal static class UiTestActions
{
    private const int DefaultTimeoutMs = 5000;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static Task<IReadOnlyList<string>> ExecuteAsync(
        UiStep step,
        string directory,
        int index,
        CancellationToken token) =>
        WinApplication.Current.Dispatcher.InvokeAsync(() => RunAsync(step, directory, index, token)).Task.Unwrap();

    public static void CloseFront() => Front().Close();

    public static Selector FrontWindow() => new(Id(Front()));

    // The one showing window that holds the target, or null; several are ambiguous.
    public static Selector? WindowOwning(Selector target)
    {
        var owners = Windows().Where(window => Holds(window, target)).ToList();
        if (owners.Count > 1)
        {
            throw new InvalidOperationException(
                "Several Time Gates windows have this control. Name its window too.");
        }
        return owners.Count == 1 ? new Selector(Id(owners[0])) : null;
    }

    public static bool IsShowing(Selector window, Selector target) =>
        FindWindow(window) is { } showing && Holds(showing, target);

    private static async Task<IReadOnlyList<string>> RunAsync(
        UiStep step,
        string directory,
        int index,
        CancellationToken token)
    {
        var name = $"{index:D2}-{step.Action}";
        if (step.Action == "wait" && step.Milliseconds is { } delay)
        {
            await Task.Delay(delay, token);
            return Write(directory, name, new { waitedMs = delay });
        }
        if (step.Window is null)
        {
            return Write(directory, name, Windows().Select(window => new { automationId = Id(window), name = Name(window) }).ToList());
        }

        Window? found = null;
        if (!await UntilAsync(() => Task.FromResult((found = FindWindow(step.Window)) is not null), step.TimeoutMs, token))
        {
            throw new InvalidOperationException("No showing Time Gates window matches the window selector.");
        }
        var window = found!;
        switch (step.Action)
        {
            case "inspect":
                return Write(directory, name, Node(window));
            case "screenshot":
                await File.WriteAllBytesAsync(Path.Combine(directory, name + ".jpg"), Jpeg(window), token);
                return [name + ".jpg"];
            case "resize":
                window.WindowState = WindowState.Normal;
                window.Width = step.Width!.Value;
                window.Height = step.Height!.Value;
                return Write(directory, name, new { width = window.Width, height = window.Height });
            case "dismiss":
                window.Close();
                return Write(directory, name, new { done = true });
            case "read" when step.Target is null:
                return Write(directory, name, new { text = Text(window) });
        }

        var target = step.Target ?? throw new InvalidOperationException("This action needs a target control.");
        Seen? seen = null;
        if (step.Action == "assert")
        {
            var property = step.Property ?? "exists";
            object? Actual() => property switch
            {
                "exists" => seen is not null,
                "enabled" => seen?.Enabled,
                _ => seen?.Name,
            };
            object expected = property == "name" ? step.Expected!.Value.GetString()! : step.Expected?.GetBoolean() ?? true;
            if (!await UntilAsync(async () =>
                {
                    seen = await SeeAsync(window, target);
                    return Equals(Actual(), expected);
                }, step.TimeoutMs, token))
            {
                throw new InvalidOperationException($"Assertion failed: {property} is {Actual() ?? "missing"}, expected {expected}.");
            }
            return Write(directory, name, new { property, actual = Actual() });
        }
        if (!await UntilAsync(async () => (seen = await SeeAsync(window, target)) is not null, step.TimeoutMs, token))
        {
            throw new InvalidOperationException("The target control is not showing in this window.");
        }
        switch (step.Action)
        {
            case "wait":
                return Write(directory, name, new { found = true });
            case "read":
                return Write(directory, name, new { text = seen!.Text });
        }
        if (target.Css is { } css)
        {
            var value = JsonSerializer.Serialize(step.Value);
            await ScriptAsync(window, css, step.Action switch
            {
                "setValue" => $"e.focus(); e.value = {value}; {Changed}",
                "type" => $"e.focus(); e.value += {value}; {Changed}",
                "scroll" => $"e.scrollTop = (e.scrollHeight - e.clientHeight) * {step.Percent!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)} / 100; return true;",
                _ => "e.click(); return true;",
            });
        }
        else
        {
            Act(Find(window, target)!, step);
        }
        return Write(directory, name, new { done = true });
    }

    private const string Changed =
        "e.dispatchEvent(new Event('input', { bubbles: true })); e.dispatchEvent(new Event('change', { bubbles: true })); return true;";

    private static void Act(FrameworkElement element, UiStep step)
    {
        var peer = UIElementAutomationPeer.CreatePeerForElement(element);
        switch (step.Action)
        {
            case "setValue":
                (peer?.GetPattern(PatternInterface.Value) as IValueProvider
                    ?? throw new InvalidOperationException("This control has no value to set.")).SetValue(step.Value);
                break;
            case "type":
                Keyboard.Focus(element);
                element.RaiseEvent(new TextCompositionEventArgs(
                    Keyboard.PrimaryDevice, new TextComposition(InputManager.Current, element, step.Value))
                {
                    RoutedEvent = TextCompositionManager.TextInputEvent
                });
                break;
            case "scroll":
                var viewer = element as ScrollViewer ?? Descendants(element).OfType<ScrollViewer>().FirstOrDefault()
                    ?? throw new InvalidOperationException("This control does not scroll.");
                viewer.ScrollToVerticalOffset(viewer.ScrollableHeight * step.Percent!.Value / 100);
                break;
            default:
                if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoke) invoke.Invoke();
                else if (peer?.GetPattern(PatternInterface.Toggle) is IToggleProvider toggle) toggle.Toggle();
                else if (peer?.GetPattern(PatternInterface.SelectionItem) is ISelectionItemProvider item) item.Select();
                else if (peer?.GetPattern(PatternInterface.ExpandCollapse) is IExpandCollapseProvider expand) expand.Expand();
                else throw new InvalidOperationException("This control cannot be clicked.");
                break;
        }
    }

    // What a step sees of a showing target; null while it is not showing.
    private sealed record Seen(bool Enabled, string Name, string Text);

    private static async Task<Seen?> SeeAsync(Window window, Selector target)
    {
        if (target.Css is { } css)
        {
            var seen = await ScriptAsync(window, css,
                "return e.getClientRects().length ? { enabled: !e.disabled, name: e.getAttribute('aria-label') || e.innerText || '', text: e.value ?? e.innerText ?? '' } : null;");
            return seen.ValueKind == JsonValueKind.Object
                ? new Seen(seen.GetProperty("enabled").GetBoolean(), seen.GetProperty("name").GetString() ?? "", seen.GetProperty("text").GetString() ?? "")
                : null;
        }
        return Find(window, target) is { } element ? new Seen(element.IsEnabled, Name(element), Text(element)) : null;
    }

    // Runs the body with `e` bound to the page's first match; the result is null when nothing matches.
    private static async Task<JsonElement> ScriptAsync(Window window, string css, string body)
    {
        if (WebView(window) is not { CoreWebView2: not null } view)
        {
            return default;
        }
        var result = await view.ExecuteScriptAsync(
            $"(() => {{ const e = document.querySelector({JsonSerializer.Serialize(css)}); if (!e) return null; {body} }})()");
        using var document = JsonDocument.Parse(result);
        return document.RootElement.Clone();
    }

    private static async Task<bool> UntilAsync(Func<Task<bool>> done, int? timeoutMs, CancellationToken token)
    {
        var started = Environment.TickCount64;
        while (!await done())
        {
            if (Environment.TickCount64 - started >= (timeoutMs ?? DefaultTimeoutMs))
            {
                return false;
            }
            await Task.Delay(50, token);
        }
        return true;
    }

    private static IEnumerable<Window> Windows() =>
        WinApplication.Current.Windows.OfType<Window>().Where(window => window.IsVisible);

    private static Window Front() =>
        Windows().FirstOrDefault(window => window.IsActive)
        ?? Windows().LastOrDefault(window => window.Topmost)
        ?? Windows().LastOrDefault()
        ?? throw new InvalidOperationException("No Time Gates window is showing.");

    private static Window? FindWindow(Selector selector) => Windows().FirstOrDefault(window => Matches(selector, window));

    private static FrameworkElement? Find(Window window, Selector target) =>
        Descendants(window).OfType<FrameworkElement>().FirstOrDefault(element => element.IsVisible && Matches(target, element));

    // A CSS target is taken to be in a window that shows a web page; the page itself is asked when a step runs.
    private static bool Holds(Window window, Selector target) =>
        target.Css is null ? Find(window, target) is not null : WebView(window) is not null;

    private static IWebView2? WebView(Window window) =>
        Descendants(window).OfType<FrameworkElement>().Where(element => element.IsVisible).OfType<IWebView2>().FirstOrDefault();

    private static bool Matches(Selector selector, FrameworkElement element) =>
        (selector.AutomationId is not null || selector.Name is not null) &&
        (selector.AutomationId is null || selector.AutomationId == Id(element)) &&
        (selector.Name is null || selector.Name == Name(element));

    private static string Id(FrameworkElement element) =>
        AutomationProperties.GetAutomationId(element) is { Length: > 0 } id ? id
        : element.Name is { Length: > 0 } name ? name
        : element is Window ? element.GetType().Name : "";

    private static string Name(FrameworkElement element) =>
        UIElementAutomationPeer.CreatePeerForElement(element)?.GetName() ?? "";

    private static string Text(FrameworkElement element) => element switch
    {
        TextBox box => box.Text,
        PasswordBox => "",
        TextBlock block => block.Text,
        _ => string.Join("\n", Descendants(element).OfType<FrameworkElement>()
            .Where(child => child.IsVisible)
            .Select(child => child switch { TextBox box => box.Text, TextBlock block => block.Text, _ => null })
            .Where(text => !string.IsNullOrWhiteSpace(text))),
    };

    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }

    // The tree keeps controls, text and anything with an id; a control template's own parts are left out.
    private static object Node(FrameworkElement element) => new
    {
        control = new
        {
            automationId = Id(element),
            name = Name(element),
            controlType = element.GetType().Name,
            offscreen = !element.IsVisible,
            password = element is PasswordBox,
            enabled = element.IsEnabled,
        },
        children = Reported(element).Select(Node).ToList(),
    };

    private static IEnumerable<FrameworkElement> Reported(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement element && element.TemplatedParent is not Control &&
                (element is Control or TextBlock || Id(element).Length > 0))
            {
                yield return element;
            }
            else
            {
                foreach (var nested in Reported(child))
                {
                    yield return nested;
                }
            }
        }
    }

    private static byte[] Jpeg(Window window)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
        encoder.Frames.Add(BitmapFrame.Create(WindowScreenshot.Render(window, window)));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    private static IReadOnlyList<string> Write(string directory, string name, object value)
    {
        File.WriteAllBytes(Path.Combine(directory, name + ".json"), JsonSerializer.SerializeToUtf8Bytes(value, Json));
        return [name + ".json"];
    }
}
