using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinApplication = System.Windows.Application;

namespace Gates.Desktop.Testing;

internal static class UiTestRelayActions
{
    private const int MaximumImageBytes = 700_000;
    private const int MaximumText = 20_000;

    public static async Task<Dictionary<string, object?>> ExecuteAsync(
        RelayCommand command,
        GatesPipeClient pipe,
        CancellationToken token)
    {
        command.Validate();
        if (command.Action == "openLink")
        {
            throw new InvalidOperationException(
                "A PC does not pair from a link. Pair it from its own Start pairing screen.");
        }
        if (command.Action == "prompt")
        {
            throw new InvalidOperationException(
                "Prompts are for the parent's phone; the PC has nobody to ask.");
        }
        if (command.Action == "log")
        {
            // The remote log tool sees the app's own record through its pipe.
            var text = await DesktopLog.CollectAsync(
                pipe, TimeSpan.FromDays(7), command.ErrorsOnly, 1_048_576);
            return new Dictionary<string, object?>
            {
                ["text"] = text,
                ["source"] = "log",
                ["errorsOnly"] = command.ErrorsOnly
            };
        }
        if ((command.Action == "back" || command.Action == "dismiss") && command.Capture is null)
        {
            await OnDispatcher(UiTestActions.CloseFront, token);
            return new Dictionary<string, object?>();
        }

        var directory = Path.Combine(
            Path.GetTempPath(),
            "TempoRelayTesting",
            command.Sequence + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            if (command.Capture is { } capture)
            {
                return await CaptureAsync(command, capture, directory, token);
            }
            var (window, target) = await ResolveAsync(command.Target, token);
            if (command.Action == "inspect")
            {
                return await InspectAsync(window, directory, token);
            }
            var outputs = await UiTestActions.ExecuteAsync(command.ToStep(window, target), directory, 1, token);
            var result = new Dictionary<string, object?>();
            foreach (var name in outputs)
            {
                await AddArtifactAsync(result, Path.Combine(directory, name), token);
            }
            return result;
        }
        finally
        {
            // A debug relay can be left allowed unintentionally; never persist screen captures beyond reading them.
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private static async Task<(Selector Window, Selector? Target)> ResolveAsync(string rawTarget, CancellationToken token)
    {
        var (window, target) = RelayCommand.Selectors(rawTarget);
        if (window is not null)
        {
            return (window, target);
        }
        if (target is null)
        {
            return (await OnDispatcher(UiTestActions.FrontWindow, token), null);
        }
        var owned = await OnDispatcher(() => UiTestActions.WindowOwning(target), token);
        return (owned ?? throw new InvalidOperationException(
            "No visible Time Gates window has this control. Run inspect for the controls that are showing."), target);
    }

    private static async Task<Dictionary<string, object?>> InspectAsync(Selector window, string directory, CancellationToken token)
    {
        var windows = await UiTestActions.ExecuteAsync(
            new UiStep("inspect"), directory, 1, token);
        var tree = await UiTestActions.ExecuteAsync(
            new UiStep("inspect", Window: window), directory, 2, token);
        var text = await UiTestActions.ExecuteAsync(
            new UiStep("read", Window: window), directory, 3, token);
        var result = new Dictionary<string, object?>
        {
            ["window"] = window.AutomationId
        };
        using (var document = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(directory, windows[0]), token)))
        {
            result["windows"] = document.RootElement.EnumerateArray()
                .Select(item => (object)new
                {
                    automationId = item.GetProperty("automationId").GetString(),
                    name = item.GetProperty("name").GetString()
                })
                .ToList();
        }
        // Keep the visible, actionable controls so the remote tool can select
        // an exact testing hook without sending the operation back for exploration.
        var controls = new List<object>();
        using (var document = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(directory, tree[0]), token)))
        {
            Collect(document.RootElement, controls);
        }
        result["controls"] = controls;
        using (var document = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(directory, text[0]), token)))
        {
            result["text"] = Limit(document.RootElement.GetProperty("text").GetString() ?? "");
        }
        return result;
    }

    private static void Collect(JsonElement node, List<object> controls)
    {
        if (node.TryGetProperty("control", out var control) && control.ValueKind == JsonValueKind.Object
            && control.GetProperty("automationId").GetString() is { Length: > 0 } id
            && !control.GetProperty("offscreen").GetBoolean()
            && !control.GetProperty("password").GetBoolean()
            && !id.StartsWith("UiTest", StringComparison.Ordinal))
        {
            var type = control.GetProperty("controlType").GetString() ?? "";
            var actions = new List<string>();
            if (type is "Button" or "RadioButton" or "ListBoxItem" or "CheckBox"
                or "MenuItem" or "ToggleButton" or "ComboBoxItem" or "Hyperlink"
                || type.EndsWith("Button", StringComparison.Ordinal))
            {
                actions.Add("click");
            }
            if (type == "TextBox")
            {
                actions.Add("type");
                actions.Add("read");
            }
            else if (type is "TextBlock" or "Label" or "ContentControl")
            {
                actions.Add("read");
            }
            if (type == "ScrollViewer")
            {
                actions.Add("scroll");
            }
            if (actions.Count > 0 && controls.Count < 400)
            {
                controls.Add(new
                {
                    automationId = id,
                    name = control.GetProperty("name").GetString() ?? "",
                    enabled = control.GetProperty("enabled").GetBoolean(),
                    actions
                });
            }
        }
        if (node.TryGetProperty("children", out var children))
        {
            foreach (var child in children.EnumerateArray())
            {
                Collect(child, controls);
            }
        }
    }

    private static async Task<Dictionary<string, object?>> CaptureAsync(
        RelayCommand command,
        RelayCapture capture,
        string directory,
        CancellationToken token)
    {
        var timings = new Dictionary<string, long>();
        var watch = Stopwatch.StartNew();
        var (expectWindow, expectTarget) = RelayCommand.Selectors(capture.ExpectTarget);
        if (expectTarget is null)
        {
            throw new InvalidOperationException("The capture's expected target must name a control, not only a window.");
        }

        // The destination must be absent before the action or an empty source can satisfy the wait.
        if (command.Action != "capture")
        {
            if (await OnDispatcher(() => Showing(expectWindow, expectTarget), token))
            {
                throw new InvalidOperationException(
                    "The destination target is already visible. Choose a target unique to the next screen. The action was not performed.");
            }
            if (command.Action == "back")
            {
                await OnDispatcher(UiTestActions.CloseFront, token);
            }
            else
            {
                var (window, target) = await ResolveAsync(command.Target, token);
                await UiTestActions.ExecuteAsync(command.ToStep(window, target), directory, 1, token);
            }
            timings["action"] = watch.ElapsedMilliseconds;
        }

        var waitStarted = Stopwatch.StartNew();
        var timeoutMs = (capture.TimeoutSeconds ?? 15) * 1000;
        while (!await OnDispatcher(() => Showing(expectWindow, expectTarget), token))
        {
            if (waitStarted.ElapsedMilliseconds >= timeoutMs)
            {
                throw new InvalidOperationException(
                    $"The expected target {capture.ExpectTarget} did not appear within {timeoutMs / 1000} seconds.");
            }
            await Task.Delay(100, token);
        }
        timings["ready"] = waitStarted.ElapsedMilliseconds;

        var captureStarted = Stopwatch.StartNew();
        var shotWindow = expectWindow
            ?? await OnDispatcher(() => UiTestActions.WindowOwning(expectTarget), token)
            ?? await OnDispatcher(UiTestActions.FrontWindow, token);
        var outputs = await UiTestActions.ExecuteAsync(
            new UiStep("screenshot", shotWindow), directory, 2, token);
        var result = new Dictionary<string, object?>();
        await AddArtifactAsync(result, Path.Combine(directory, outputs[0]), token);
        if (capture.IncludeOCR == true)
        {
            var ocr = await UiTestActions.ExecuteAsync(
                new UiStep("read", shotWindow), directory, 3, token);
            using var document = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(directory, ocr[0]), token));
            result["text"] = Limit(document.RootElement.GetProperty("text").GetString() ?? "");
        }
        timings["capture"] = captureStarted.ElapsedMilliseconds;
        result["capture"] = new
        {
            expectTarget = capture.ExpectTarget,
            ready = true,
            window = shotWindow.AutomationId,
            timings
        };
        return result;
    }

    private static bool Showing(Selector? window, Selector target)
    {
        if (window is not null)
        {
            return UiTestActions.IsShowing(window, target);
        }
        try
        {
            var owner = UiTestActions.WindowOwning(target);
            return owner is not null && UiTestActions.IsShowing(owner, target);
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    private static async Task AddArtifactAsync(Dictionary<string, object?> result, string path, CancellationToken token)
    {
        var raw = await File.ReadAllBytesAsync(path, token);
        if (path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
        {
            // Keep the encoded image under the channel's 1MB frame, leaving room
            // for the complete JSON envelope.
            result["screenshot"] = Convert.ToBase64String(
                await OnDispatcher(() => Bounded(raw), token));
            return;
        }
        using var document = JsonDocument.Parse(raw);
        if (document.RootElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var item in document.RootElement.EnumerateObject())
            {
                result[item.Name] = item.Value.ValueKind == JsonValueKind.String
                    ? Limit(item.Value.GetString() ?? "")
                    : item.Value.Clone();
            }
        }
        else
        {
            result["tree"] = document.RootElement.Clone();
        }
    }

    private static byte[] Bounded(byte[] jpeg)
    {
        if (jpeg.Length <= MaximumImageBytes)
        {
            return jpeg;
        }
        // Normal app windows fit at full size. Extremely large windows degrade
        // only when necessary.
        foreach (var scale in new[] { 1.0, 0.75, 0.5 })
        {
            foreach (var quality in new[] { 70, 50, 35 })
            {
                BitmapSource source = new JpegBitmapDecoder(
                    new MemoryStream(jpeg), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                if (scale < 1.0)
                {
                    source = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
                }
                var encoder = new JpegBitmapEncoder { QualityLevel = quality };
                encoder.Frames.Add(BitmapFrame.Create(source));
                using var output = new MemoryStream();
                encoder.Save(output);
                if (output.Length <= MaximumImageBytes)
                {
                    return output.ToArray();
                }
            }
        }
        throw new InvalidOperationException("This screen capture is too large. Make the Time Gates window smaller and retry.");
    }

    private static string Limit(string value) =>
        value.Length <= MaximumText ? value : value[..MaximumText];

    private static async Task<T> OnDispatcher<T>(Func<T> work, CancellationToken token)
    {
        var dispatcher = WinApplication.Current.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            return work();
        }
        return await dispatcher.InvokeAsync(work, DispatcherPriority.Normal, token).Task.WaitAsync(token);
    }

    private static Task OnDispatcher(Action work, CancellationToken token) =>
        OnDispatcher(() =>
        {
            work();
            return true;
        }, token);
}
