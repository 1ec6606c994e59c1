/*
 * Lists the visible top-level windows of other processes as choices, one per application, and
 * later brings a chosen one to the front. OpenWindows tries the shell window first and then every
 * top-level window from EnumWindows, filtering each through IsSelectable and
 * ForegroundObserver.FromWindow. Activate and Refresh recheck a stored choice against the live
 * window before using it. Every public call returns empty, false or null when not running on
 * Windows.
 */
using System.Runtime.InteropServices;

namespace Gates.Desktop;

internal static class AppWindowSwitcher
{
    private delegate bool EnumWindowProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowProc callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    /// <summary>
    /// Win32 values for GW_OWNER, GWL_EXSTYLE, WS_EX_TOOLWINDOW and SW_RESTORE; MaximumChoices caps
    /// how many windows OpenWindows keeps.
    /// </summary>
    private const uint GwOwner = 4;
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x00000080;
    private const int SwRestore = 9;
    private const int MaximumChoices = 64;

    public static IReadOnlyList<AppWindowChoice> OpenWindows()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var result = new List<AppWindowChoice>();
        var seenProcesses = new HashSet<int>();

        void Add(nint window)
        {
            if (!IsSelectable(window)) return;
            GetWindowThreadProcessId(window, out var processId);
            if (processId == 0 || processId == Environment.ProcessId) return;
            var app = ForegroundObserver.FromWindow(window);
            // Duplicates are detected by the application's ProcessId, so only the first selectable
            // window seen for each app is kept.
            if (app is null || !seenProcesses.Add(app.ProcessId)) return;
            // The index records the order of discovery, not the position after the final sort by
            // name.
            result.Add(new AppWindowChoice(result.Count, window, processId, app));
        }

        var shell = GetShellWindow();
        if (shell != nint.Zero) Add(shell);
        if (result.Count < MaximumChoices)
            EnumWindows((window, _) =>
            {
                Add(window);
                // Returning false stops EnumWindows as soon as 64 choices are held.
                return result.Count < MaximumChoices;
            }, nint.Zero);
        return result.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    public static bool Activate(AppWindowChoice choice)
    {
        if (!OperatingSystem.IsWindows() || !IsSelectable(choice.Window)) return false;
        GetWindowThreadProcessId(choice.Window, out var processId);
        // A handle that now belongs to a different process than when the choice was made is
        // refused.
        if (processId != choice.WindowProcessId) return false;
        ShowWindowAsync(choice.Window, SwRestore);
        return SetForegroundWindow(choice.Window);
    }

    public static AppWindowChoice? Refresh(AppWindowChoice choice)
    {
        if (!OperatingSystem.IsWindows() || !IsSelectable(choice.Window)) return null;
        GetWindowThreadProcessId(choice.Window, out var processId);
        if (processId != choice.WindowProcessId) return null;
        var app = ForegroundObserver.FromWindow(choice.Window);
        // Keeps the window handle and index and replaces only the application details with fresh
        // ones.
        return app is null ? null : choice with { App = app };
    }

    private static bool IsSelectable(nint window)
    {
        // A window is selectable only if it is live and visible, has no owner window, and lacks
        // the tool-window extended style.
        return IsWindow(window)
            && IsWindowVisible(window)
            && GetWindow(window, GwOwner) == nint.Zero
            && (GetWindowLongPtr(window, GwlExStyle).ToInt64() & WsExToolWindow) == 0;
    }
}
