using System.Runtime.InteropServices;

namespace Gates.Desktop;

/// <summary>While the gate shows, the keys that would leave it are held back: the Windows keys,
/// Alt+Tab, Alt+Esc and Ctrl+Esc. Typing into the gate's own fields is untouched.</summary>
internal sealed class GateKeyboardHook : IDisposable
{
    private delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hook, HookProc procedure, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? module);

    private const int WhKeyboardLl = 13;
    private const int LlkhfAltDown = 0x20;
    private const int VkTab = 0x09;
    private const int VkControl = 0x11;
    private const int VkEscape = 0x1B;
    private const int VkLeftWindows = 0x5B;
    private const int VkRightWindows = 0x5C;

    // Kept in a field: the hook calls it for as long as it is set.
    private readonly HookProc _filter;
    private nint _hook;

    public GateKeyboardHook() => _filter = Filter;

    public void Enable()
    {
        if (_hook != nint.Zero) return;
        _hook = SetWindowsHookEx(WhKeyboardLl, _filter, GetModuleHandle(null), 0);
        if (_hook == nint.Zero)
            DesktopLog.Warning("GateKeyboardHook", $"The gate's keyboard hook could not be set ({Marshal.GetLastWin32Error()}).");
    }

    public void Disable()
    {
        if (_hook == nint.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
    }

    public void Dispose() => Disable();

    private nint Filter(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            // KBDLLHOOKSTRUCT: the virtual key first, its flags at offset 8.
            var key = Marshal.ReadInt32(data);
            var alt = (Marshal.ReadInt32(data, 8) & LlkhfAltDown) != 0;
            var control = (GetAsyncKeyState(VkControl) & 0x8000) != 0;
            if (key is VkLeftWindows or VkRightWindows
                || alt && key is VkTab or VkEscape
                || control && key == VkEscape)
                return 1;
        }
        return CallNextHookEx(_hook, code, message, data);
    }
}
