using System.Diagnostics;
using System.Runtime.InteropServices;
using Gates.Core;

namespace Gates.Desktop;

/// <summary>Which app owns a window, read from its process: the window in front, or any window the
/// gate lists. A window whose process has gone, or cannot be read at all, has no app.</summary>
internal static class ForegroundObserver
{
    private delegate bool EnumWindowProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint window, EnumWindowProc callback, nint parameter);

    public static ForegroundApp? Current()
    {
        var window = GetForegroundWindow();
        return window == nint.Zero ? null : FromWindow(window);
    }

    public static ForegroundApp? FromWindow(nint window)
    {
        GetWindowThreadProcessId(window, out var windowProcessId);
        if (windowProcessId == 0) return null;
        try
        {
            string hostName;
            using (var host = Process.GetProcessById((int)windowProcessId))
                hostName = host.ProcessName;
            // A store app's frame belongs to ApplicationFrameHost; the app is the process
            // behind its child windows.
            var processId = ForegroundIdentity.ResolveProcessId((int)windowProcessId, hostName, ChildProcessIds(window));
            using var process = Process.GetProcessById(processId);
            var identity = ForegroundIdentity.Read(process.ProcessName, () =>
            {
                var version = FileVersionInfo.GetVersionInfo(process.MainModule!.FileName);
                return (version.FileDescription ?? "", version.CompanyName ?? "");
            });
            return new ForegroundApp(identity, processId);
        }
        catch (ArgumentException) { return null; }            // the process has exited
        catch (InvalidOperationException) { return null; }
    }

    private static List<int> ChildProcessIds(nint window)
    {
        var ids = new List<int>();
        EnumChildWindows(window, (child, _) =>
        {
            GetWindowThreadProcessId(child, out var processId);
            if (processId != 0 && !ids.Contains((int)processId)) ids.Add((int)processId);
            return true;
        }, nint.Zero);
        return ids;
    }
}
