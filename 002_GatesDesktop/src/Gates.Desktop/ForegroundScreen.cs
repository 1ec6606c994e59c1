using System.Runtime.InteropServices;
using System.Text;

namespace Gates.Desktop;

/// <summary>What the screen is doing now: whether the app in front covers its whole monitor (a game,
/// a film), and whether the mouse pointer is showing.</summary>
internal static class ForegroundScreen
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public nint Cursor;
        public int X, Y;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out Rect rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int size);

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    private const int CursorShowing = 1;

    public static bool AppFillsScreen()
    {
        var window = GetForegroundWindow();
        if (window == nint.Zero || window == GetShellWindow() || !GetWindowRect(window, out var rect))
            return false;
        // The desktop itself fills the screen too, but is no app.
        var name = new StringBuilder(32);
        GetClassName(window, name, name.Capacity);
        if (name.ToString() is "WorkerW" or "Progman") return false;
        var monitor = System.Windows.Forms.Screen.FromHandle(window).Bounds;
        return rect.Left <= monitor.Left && rect.Top <= monitor.Top
            && rect.Right >= monitor.Right && rect.Bottom >= monitor.Bottom;
    }

    public static bool PointerShowing()
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        return !GetCursorInfo(ref info) || (info.Flags & CursorShowing) != 0;
    }
}
