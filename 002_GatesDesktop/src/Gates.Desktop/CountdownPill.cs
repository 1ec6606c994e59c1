/*
 * Shows a borderless, always-on-top WPF pill with a progress ring, an optional inner seconds ring,
 * an optional prefix and a count text, all driven by the PillView passed to Show. Each Show
 * repaints the pill, then places it at a locked spot on a named monitor or at a spot saved for the
 * foreground app's process name, and reasserts topmost order. Win32 extended styles make the pill
 * pass clicks through while the pointer is hidden, and make it clickable while the pointer shows
 * or the menu is open. Dragging saves a new spot for the current app, and a press that barely
 * moves raises Opened. The context menu raises Disabled and Hidden and toggles a stored position
 * lock, and repositioning is skipped while dragging or while the menu is open.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Gates.Core;
using Screen = System.Windows.Forms.Screen;
using Path = System.Windows.Shapes.Path;

namespace Gates.Desktop;

sealed class CountdownPill
{
    readonly PillPreferences _preferences;
    readonly ContextMenu _menu = new();
    readonly MenuItem _lockItem;

    /// <summary>
    /// RingSize matches the 12,12 centre used by Arc. DragSlop is the largest move, in DIPs on each
    /// axis, that still counts as a click.
    /// </summary>
    const double RingSize = 24, RingThickness = 3.5, DragSlop = 4;

    readonly Window _window;
    readonly Border _glow;
    readonly Border _shell;
    readonly Path _ring;
    readonly Path _secondsRing;
    readonly TextBlock _prefix;
    readonly Ellipse _track;
    readonly TextBlock _count;

    bool _pulsing;
    bool _dragging;
    /// <summary>
    /// Null until SetStyle first succeeds, so the first real call always writes the window style.
    /// </summary>
    bool? _clickThrough;
    /// <summary>
    /// Last foreground process name other than this one. It is kept when the foreground window is
    /// the pill's own process, so saved spots keep following the app the user was in.
    /// </summary>
    string? _appKey;

    public CountdownPill(PillPreferences preferences)
    {
        _preferences = preferences;
        _track = new Ellipse
        {
            Width = RingSize,
            Height = RingSize,
            StrokeThickness = RingThickness,
            Stroke = new SolidColorBrush(Color.FromArgb(46, 242, 244, 243))
        };
        _ring = new Path { Width = RingSize, Height = RingSize, StrokeThickness = RingThickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        var ringHost = new Grid { Width = RingSize, Height = RingSize, VerticalAlignment = VerticalAlignment.Center };
        ringHost.Children.Add(_track);
        ringHost.Children.Add(_ring);
        _secondsRing = new Path { Width = RingSize, Height = RingSize, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false };
        ringHost.Children.Add(_secondsRing);

        _prefix = new TextBlock { FontSize = 13, Foreground = Paint("DarkMuted"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _count = new TextBlock
        {
            FontFamily = (FontFamily)Application.Current.Resources["DisplayFont"],
            MaxWidth = 320,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = Paint("DarkInk"),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(ringHost);
        content.Children.Add(_prefix);
        content.Children.Add(_count);

        _shell = new Border
        {
            Height = 38,
            CornerRadius = new CornerRadius(19),
            Padding = new Thickness(7, 0, 16, 0),
            Background = new SolidColorBrush(Color.FromArgb(235, 23, 34, 39)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(36, 242, 244, 243)),
            BorderThickness = new Thickness(1),
            Child = content,
            Cursor = Cursors.SizeAll
        };

        _glow = new Border
        {
            CornerRadius = new CornerRadius(19),
            BorderThickness = new Thickness(3),
            BorderBrush = Paint("Amber"),
            Opacity = 0,
            IsHitTestVisible = false
        };

        var host = new Grid();
        host.Children.Add(_shell);
        host.Children.Add(_glow);

        _window = new Window
        {
            Title = GatesCopy.CountdownTitle,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Background = Brushes.Transparent,
            FontFamily = (FontFamily)Application.Current.Resources["UiFont"],
            Content = host
        };

        AutomationProperties.SetAutomationId(_window, "Time Gates.Pill");
        // The HWND exists from SourceInitialized on, so the pill starts out click-through.
        _window.SourceInitialized += (_, _) => SetStyle(true);
        // Placement depends on ActualWidth and ActualHeight, so a change in text width moves the
        // pill back to its computed spot. The move is skipped while a drag or the menu owns the
        // position.
        _window.SizeChanged += (_, _) => { if (!_dragging && !_menu.IsOpen) Place(); };
        _shell.MouseLeftButtonDown += Shell_MouseLeftButtonDown;

        var disable = new MenuItem { Header = GatesCopy.PillDisable };
        disable.Click += (_, _) => Disabled?.Invoke(this, EventArgs.Empty);
        var hide = new MenuItem { Header = GatesCopy.PillHide };
        hide.Click += (_, _) => Hidden?.Invoke(this, EventArgs.Empty);
        _lockItem = new MenuItem { Header = GatesCopy.PillLock, IsCheckable = true };
        _lockItem.Click += (_, _) => ToggleLock();
        _menu.Items.Add(disable);
        _menu.Items.Add(hide);
        _menu.Items.Add(_lockItem);
        _shell.ContextMenu = _menu;
        _menu.Opened += (_, _) =>
        {
            // Synced on each open because the lock may have changed since the last toggle.
            _lockItem.IsChecked = _preferences.LockedPosition is not null;
            // Turned off so the pill stays clickable while the menu is up.
            SetStyle(false);
        };
        _menu.Closed += (_, _) =>
        {
            // A close caused by Hide or Close must not restyle or move a hidden window.
            if (!_window.IsVisible) return;
            SetStyle(!ForegroundScreen.PointerShowing());
            Place();
        };
    }

    public bool IsVisible => _window.IsVisible;

    public event EventHandler? Opened;
    public event EventHandler? Hidden;
    public event EventHandler? Disabled;

    public void Flash()
    {
        _glow.BeginAnimation(UIElement.OpacityProperty, IndicatorController.CueAnimation());
    }

    public void Show(PillView view)
    {
        // A disabled pill is hidden even if it was showing, and nothing else updates.
        if (!_preferences.Enabled)
        {
            Hide();
            return;
        }

        _count.Text = view.Count;
        _prefix.Text = view.Prefix;
        _prefix.Visibility = view.Prefix.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        var tone = Paint(view.Teal ? "DarkTeal" : "Amber");
        _ring.Stroke = tone;
        // A null fraction draws a full ring.
        _ring.Data = Arc(view.Fraction ?? 1);
        _secondsRing.Stroke = tone;
        _secondsRing.Visibility = view.SecondsRemaining is null ? Visibility.Collapsed : Visibility.Visible;
        // The inner ring uses radius 6. When SecondsRemaining is null it is collapsed, and the 0
        // passed in only keeps Data set.
        _secondsRing.Data = Arc(CountdownDisplay.SecondsFraction(view.SecondsRemaining ?? 0), 6);
        _shell.BorderBrush = view.LastMinutes ? Paint("Amber") : new SolidColorBrush(Color.FromArgb(36, 242, 244, 243));
        _shell.BorderThickness = new Thickness(view.LastMinutes ? 2 : 1);
        SetPulse(view.LastMinutes);

        // Empty parts are dropped, so prefix "in" and count "5m" read "in, 5m", and an empty
        // prefix reads just "5m".
        AutomationProperties.SetName(_window, string.Join(", ", new[] { view.Prefix, view.Count }.Where(text => text.Length > 0)));
        if (!_window.IsVisible)
        {
            // Creating the handle before Show raises SourceInitialized, so the click-through style
            // is in place before the first frame.
            new WindowInteropHelper(_window).EnsureHandle();
            _window.Show();
        }

        _shell.Cursor = _preferences.LockedPosition is null ? Cursors.SizeAll : Cursors.Arrow;
        // Placement and restyling here would fight DragMove or move the pill out from under the
        // open menu.
        if (_dragging || _menu.IsOpen) return;

        SetStyle(!ForegroundScreen.PointerShowing());
        Place();
        // Reasserted on every update, so other topmost windows do not keep the pill buried.
        KeepOnTop();
    }

    public void Hide()
    {
        _menu.IsOpen = false;
        SetPulse(false);
        _window.Hide();
    }

    public void Close()
    {
        _menu.IsOpen = false;
        SetPulse(false);
        _window.Close();
    }

    void Place()
    {
        // Lock check: the saved monitor is matched by device name, ignoring case. If that monitor
        // is gone, the primary screen is used.
        if (!_window.IsVisible || _menu.IsOpen) return;
        if (_preferences.LockedPosition is { } locked)
        {
            var screen = Screen.AllScreens.FirstOrDefault(screen => string.Equals(screen.DeviceName, locked.Monitor, StringComparison.OrdinalIgnoreCase)) ?? Screen.PrimaryScreen!;
            var lockedRange = ToDips(screen.Bounds);
            var (lockedX, lockedY) = PillPlacement.Place(locked.Spot, lockedRange.Left, lockedRange.Top, lockedRange.Width, lockedRange.Height, _window.ActualWidth, _window.ActualHeight);
            _window.Left = lockedX;
            _window.Top = lockedY;
            return;
        }

        // Unlocked: the spot is looked up for the app in front. A null name leaves _appKey
        // unchanged.
        var window = GetForegroundWindow();
        var name = ProcessName(window);
        if (name is not null) _appKey = name;

        // With no foreground window the primary screen is used. Otherwise the pill follows
        // whichever monitor hosts that window.
        var bounds = window == IntPtr.Zero ? Screen.PrimaryScreen!.Bounds : Screen.FromHandle(window).Bounds;
        var range = ToDips(bounds);
        var spot = PillPlacement.For(_appKey, PillPositions.Saved);

        var (x, y) = PillPlacement.Place(spot, range.Left, range.Top, range.Width, range.Height, _window.ActualWidth, _window.ActualHeight);
        // Each coordinate is written only when it differs, so repeated Show calls do not move the
        // window needlessly.
        if (_window.Left != x) _window.Left = x;
        if (_window.Top != y) _window.Top = y;
    }

    void Shell_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // A locked pill cannot be dragged, so any press counts as a click.
        if (_preferences.LockedPosition is not null)
        {
            e.Handled = true;
            Opened?.Invoke(this, EventArgs.Empty);
            return;
        }

        var start = new Point(_window.Left, _window.Top);
        _dragging = true;
        // DragMove blocks until the button is released. It throws InvalidOperationException when
        // the left button is no longer down, and that case is treated as no movement. finally
        // makes sure later Show calls are not left suppressed.
        try { _window.DragMove(); }
        catch (InvalidOperationException) { }
        finally { _dragging = false; }

        // For example, a drop 3 DIPs right and 2 DIPs down stays within the 4 DIP slop on both
        // axes, so it counts as a click.
        if (Math.Abs(_window.Left - start.X) <= DragSlop && Math.Abs(_window.Top - start.Y) <= DragSlop)
        {
            Opened?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Before any foreground app has been seen there is no key to save under, so the pill just
        // stays where it was dropped.
        if (_appKey is null) return;

        var handle = new WindowInteropHelper(_window).Handle;
        var range = ToDips(Screen.FromHandle(handle).Bounds);
        // The spot is measured against the monitor the pill was dropped on. Place then snaps the
        // pill to the exact coordinates that spot yields.
        PillPositions.Save(_appKey, PillPlacement.SpotAt(_window.Left, _window.Top, range.Left, range.Top, range.Width, range.Height, _window.ActualWidth));
        Place();
    }

    void ToggleLock()
    {
        try
        {
            LockedPillPosition? locked = null;
            // A checkable MenuItem flips IsChecked before Click fires, so IsChecked here is the
            // state the user asked for. Unchecking leaves locked null, which clears the lock.
            if (_lockItem.IsChecked)
            {
                var screen = Screen.FromHandle(new WindowInteropHelper(_window).Handle);
                var range = ToDips(screen.Bounds);
                // The lock records the current monitor's device name and the spot the pill is at
                // now.
                locked = new LockedPillPosition(screen.DeviceName, PillPlacement.SpotAt(_window.Left, _window.Top, range.Left, range.Top, range.Width, range.Height, _window.ActualWidth));
            }

            _preferences.SetLockedPosition(locked);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DesktopLog.Error("Gates.Desktop.CountdownPill", "Time Gates could not save the pill position lock", ex);
            MessageBox.Show(GatesCopy.PillSaveFailed, GatesCopy.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Re-read from preferences, so after a failed save the check mark and cursor show what is
        // really stored.
        _lockItem.IsChecked = _preferences.LockedPosition is not null;
        _shell.Cursor = _lockItem.IsChecked ? Cursors.Arrow : Cursors.SizeAll;
    }

    /// <summary>
    /// Builds a clockwise arc that starts at 12 o'clock on a circle centred at 12,12, sized to the
    /// 24 DIP ring host.
    /// </summary>
    static Geometry Arc(double fraction, double radius = 10.25)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        var center = new Point(12, 12);
        // An ArcSegment whose start and end coincide draws nothing, so near-full values become a
        // whole ellipse and near-zero values an empty geometry.
        if (fraction >= 0.999) return new EllipseGeometry(center, radius, radius);
        if (fraction <= 0.001) return Geometry.Empty;
        var angle = fraction * 2 * Math.PI;
        var start = new Point(center.X, center.Y - radius);
        // End point traced: fraction 0.25 with radius 10.25 gives angle π/2, so end is (22.25,
        // 12), the 3 o'clock point.
        var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
        var geometry = new PathGeometry(new PathFigure[]
        {
            new(start, new PathSegment[] { new ArcSegment(end, new Size(radius, radius), 0, fraction > .5, SweepDirection.Clockwise, true) }, false)
        });
        // Freezing makes the geometry read-only, so WPF can render it without tracking changes.
        geometry.Freeze();
        return geometry;
    }

    void SetPulse(bool pulsing)
    {
        // Starting the animation again on each Show would restart the pulse, so only a change of
        // state acts. Passing null removes the animation and opacity returns to its base value.
        if (_pulsing == pulsing) return;
        _pulsing = pulsing;
        _ring.BeginAnimation(UIElement.OpacityProperty, pulsing
            ? new DoubleAnimation(1, .35, TimeSpan.FromSeconds(1.5))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            }
            : null);
    }

    Rect ToDips(System.Drawing.Rectangle screen)
    {
        // Screen bounds are in device pixels. Before the window has a presentation source the
        // identity matrix is used, so pixels pass through unchanged. At 150% scaling, 1920×1080
        // becomes 1280×720.
        var dips = PresentationSource.FromVisual(_window)?.CompositionTarget?.TransformFromDevice
            ?? new Matrix(1, 0, 0, 1, 0, 0);
        var origin = dips.Transform(new Point(screen.Left, screen.Top));
        var opposite = dips.Transform(new Point(screen.Right, screen.Bottom));
        return new Rect(origin, opposite);
    }

    void SetStyle(bool clickThrough)
    {
        if (_clickThrough == clickThrough) return;
        var handle = new WindowInteropHelper(_window).Handle;
        // Without a handle nothing is recorded, so a later call tries again.
        if (handle == IntPtr.Zero) return;
        _clickThrough = clickThrough;
        var current = GetWindowLongPtr(handle, GwlExStyle).ToInt64();
        // Tool-window and no-activate are always kept, which keeps the pill out of Alt+Tab and
        // stops it taking focus. Only the transparent bit, which lets mouse input pass through, is
        // toggled.
        var value = current | WsExToolWindow | WsExNoActivate;
        value = clickThrough ? value | WsExTransparent : value & ~WsExTransparent;
        SetWindowLongPtr(handle, GwlExStyle, new IntPtr(value));
    }

    void KeepOnTop()
    {
        var handle = new WindowInteropHelper(_window).Handle;
        // The flags only change z-order. Size, position and focus are left as they are.
        if (handle != IntPtr.Zero)
            SetWindowPos(handle, new IntPtr(HwndTopMost), 0, 0, 0, 0, NoSize | NoMove | NoActivate);
    }

    static string? ProcessName(IntPtr window)
    {
        if (window == IntPtr.Zero) return null;
        GetWindowThreadProcessId(window, out var processId);
        // The pill's own process, including its context menu, is never used as an app key.
        if (processId == 0 || processId == Environment.ProcessId) return null;
        try
        {
            // A process that has exited by now throws, and that is reported as null.
            using var process = System.Diagnostics.Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern IntPtr GetWindowLongPtr(IntPtr window, int index);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Win32 values for the extended-style index, the style bits, HWND_TOPMOST and the SetWindowPos
    /// flags.
    /// </summary>
    const int GwlExStyle = -20;
    const long WsExTransparent = 0x20L;
    const long WsExToolWindow = 0x80L;
    const long WsExNoActivate = 0x8000000L;
    const int HwndTopMost = -1;
    const uint NoSize = 1;
    const uint NoMove = 2;
    const uint NoActivate = 0x10;

    /// <summary>
    /// Looks up a shared brush by key. A key missing from the resources yields null instead of
    /// throwing.
    /// </summary>
    static Brush Paint(string key) => (Brush)Application.Current.Resources[key];
}
