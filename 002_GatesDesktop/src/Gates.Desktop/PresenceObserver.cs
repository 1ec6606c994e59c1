/*
 * Tracks two away signals and reports from them. A session lock or console or remote disconnect
 * sets the locked flag, and an unlock, logon or reconnect clears it. Display-power broadcasts
 * reach a hidden zero-size window and set whether the screen is off. Until Start has run, both
 * flags stay false. IsAway leaves the decision to UserPresence.IsAway.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Gates.Core;
using Microsoft.Win32;
namespace Gates.Desktop;

public static class PresenceObserver
{
    private static readonly Guid ConsoleDisplayState =
        new("6FE69556-704A-47A0-8F24-C28D936FDA47");
    private static bool _locked;
    private static bool _screenOff;
    private static HwndSource? _window;

    public static void Start()
    {
        // A repeated call returns here, so the handler, window and power registration are each
        // added only once.
        if (_window is not null)
            return;

        SystemEvents.SessionSwitch += (_, args) =>
        {
            // Other reasons, such as logoff, leave the flag unchanged.
            if (args.Reason is SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect
                or SessionSwitchReason.SessionLock)
                _locked = true;
            else if (args.Reason is SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect
                or SessionSwitchReason.SessionLogon or SessionSwitchReason.SessionUnlock)
                _locked = false;
        };

        // Display-power broadcasts arrive on a window handle, not on the
        // SessionSwitch stream. Without this, a display that was switched off
        // and back on while the account remained signed-in looked present.
        _window = new HwndSource(new HwndSourceParameters("Time Gates screen state")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0
        });
        _window.AddHook(WindowMessage);
        Guid setting = ConsoleDisplayState;
        RegisterPowerSettingNotification(_window.Handle, ref setting, DeviceNotifyWindowHandle);
    }

    public static bool IsAway() => UserPresence.IsAway(_locked, _screenOff);

    private static nint WindowMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == PowerBroadcast && wParam.ToInt32() == PowerSettingChange && lParam != 0)
        {
            PowerSetting power = Marshal.PtrToStructure<PowerSetting>(lParam);
            // The struct declares only one byte of Data, so the check on DataLength guards reading
            // a full 32-bit value at that field's offset. Zero marks the display off, and any
            // other value marks it on.
            if (power.Setting == ConsoleDisplayState && power.DataLength >= sizeof(uint))
                _screenOff = Marshal.ReadInt32(lParam, Marshal.OffsetOf<PowerSetting>(nameof(PowerSetting.Data)).ToInt32()) == 0;
        }

        // Leaving handled false lets other hooks and default processing still see the message.
        return 0;
    }

    private struct PowerSetting
    {
        public Guid Setting;
        public uint DataLength;
        public byte Data;
    }

    private const int PowerBroadcast = 0x0218;
    private const int PowerSettingChange = 0x8013;
    private const int DeviceNotifyWindowHandle = 0;

    [DllImport("user32.dll")]
    private static extern nint RegisterPowerSettingNotification(
        nint recipient, ref Guid setting, int flags);
}
