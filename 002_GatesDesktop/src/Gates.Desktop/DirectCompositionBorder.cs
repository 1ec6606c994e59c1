using System.Runtime.InteropServices;
using Gates.Core;

namespace Gates.Desktop;

/// <summary>The countdown border on one monitor, drawn by DirectComposition rather than by WPF: a
/// click-through window over the monitor whose content is one sparse surface with only the band
/// around the edge drawn, in the same colours as <see cref="BorderFrame"/> at rest. Every failure
/// throws; the caller then falls back to the WPF border window.</summary>
internal sealed class DirectCompositionBorder : IDisposable
{
    private System.Windows.Forms.NativeWindow? _window;
    private System.Drawing.Rectangle _bounds;
    private (BorderAppearance Appearance, int Thickness)? _drawn;
    private nint _device, _context, _composition, _target, _visual, _surface;

    public void Show(System.Drawing.Rectangle screenBounds, BorderAppearance appearance, int thickness)
    {
        if (_window is not null && screenBounds != _bounds) Release();
        if (_window is null) Create(screenBounds);
        if (_drawn != (appearance, thickness))
        {
            Draw(appearance, thickness);
            _drawn = (appearance, thickness);
        }
        var handle = _window!.Handle;
        ShowWindow(handle, SwShowNoActivate);
        SetWindowPos(handle, HwndTopMost, 0, 0, 0, 0, NoSize | NoMove | NoActivate);
    }

    public void Hide()
    {
        if (_window is not null) ShowWindow(_window.Handle, SwHide);
    }

    public void Dispose() => Release();

    private void Create(System.Drawing.Rectangle bounds)
    {
        _bounds = bounds;
        _window = new System.Windows.Forms.NativeWindow();
        _window.CreateHandle(new System.Windows.Forms.CreateParams
        {
            Caption = "Time Gates border",
            X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height,
            Style = WsPopup,
            ExStyle = WsExNoRedirectionBitmap | WsExLayered | WsExTransparent | WsExToolWindow | WsExNoActivate | WsExTopMost,
        });
        SetLayeredWindowAttributes(_window.Handle, 0, 255, LwaAlpha);

        Check(D3D11CreateDevice(nint.Zero, DriverTypeHardware, nint.Zero, CreateDeviceBgraSupport, nint.Zero, 0,
            SdkVersion, out _device, out _, out _context));
        Check(Marshal.QueryInterface(_device, in DxgiDeviceId, out var dxgi));
        try
        {
            var compositionId = CompositionDeviceId;
            Check(DCompositionCreateDevice(dxgi, ref compositionId, out _composition));
        }
        finally { Marshal.Release(dxgi); }
        Check(Method<CreateTarget>(_composition, 6)(_composition, _window.Handle, 1, out _target));
        Check(Method<CreateObject>(_composition, 7)(_composition, out _visual));
        Check(Method<CreateVirtualSurface>(_composition, 9)(_composition, (uint)bounds.Width, (uint)bounds.Height,
            FormatB8G8R8A8, AlphaPremultiplied, out _surface));
        Check(Method<WithObject>(_visual, 15)(_visual, _surface));       // SetContent
        Check(Method<WithObject>(_target, 3)(_target, _visual));         // SetRoot
    }

    // Only the four edges are drawn; the rest of the sparse surface stays empty, so clear.
    private void Draw(BorderAppearance appearance, int thickness)
    {
        Check(Method<Trim>(_surface, 9)(_surface, nint.Zero, 0));       // Trim: a thinner band leaves nothing behind
        var width = _bounds.Width;
        var height = _bounds.Height;
        var band = Math.Clamp((int)Math.Round(thickness * GetDpiForWindow(_window!.Handle) / 96.0), 1, Math.Min(width, height) / 2);
        var solid = BorderAppearance.Hex(appearance.Look) is { } hex
            ? System.Drawing.ColorTranslator.FromHtml(hex) : (System.Drawing.Color?)null;
        foreach (var edge in new[]
                 {
                     new Rect(0, 0, width, band), new Rect(0, height - band, width, height),
                     new Rect(0, band, band, height - band), new Rect(width - band, band, width, height - band),
                 })
        {
            var pixels = new byte[(edge.Right - edge.Left) * (edge.Bottom - edge.Top) * 4];
            var at = 0;
            for (var y = edge.Top; y < edge.Bottom; y++)
                for (var x = edge.Left; x < edge.Right; x++)
                {
                    var (red, green, blue) = solid is { } color ? (color.R, color.G, color.B)
                        : BorderAppearance.Hue(Turn(appearance.Look, x, y, width, height, band));
                    pixels[at++] = blue;
                    pixels[at++] = green;
                    pixels[at++] = red;
                    pixels[at++] = 255;
                }
            Upload(edge, pixels);
        }
        Check(Method<NoArguments>(_composition, 3)(_composition));       // Commit
    }

    // Where the rainbow stands at a pixel: around the screen, or in stripes across the band.
    private static double Turn(BorderLook look, int x, int y, int width, int height, int band)
    {
        var inset = Math.Min(Math.Min(x, y), Math.Min(width - 1 - x, height - 1 - y));
        if (look != BorderLook.RainbowAround)
            return Math.Floor(inset * 6.0 / band) / 6;
        double perimeter = 2 * (width + height);
        return inset == y ? x / perimeter
            : inset == width - 1 - x ? (width + y) / perimeter
            : inset == height - 1 - y ? (width + height + (width - x)) / perimeter
            : (2 * width + height + (height - y)) / perimeter;
    }

    private void Upload(Rect edge, byte[] pixels)
    {
        var textureId = TextureId;
        Check(Method<BeginDraw>(_surface, 3)(_surface, ref edge, ref textureId, out var texture, out var offset));
        var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            var width = edge.Right - edge.Left;
            var box = new Box
            {
                Left = (uint)offset.X, Top = (uint)offset.Y, Front = 0,
                Right = (uint)(offset.X + width), Bottom = (uint)(offset.Y + edge.Bottom - edge.Top), Back = 1,
            };
            Method<UpdateSubresource>(_context, 48)(_context, texture, 0, ref box, pinned.AddrOfPinnedObject(), (uint)width * 4, 0);
        }
        finally
        {
            pinned.Free();
            Marshal.Release(texture);
            Method<NoArguments>(_surface, 4)(_surface);                  // EndDraw
        }
    }

    private void Release()
    {
        foreach (var item in new[] { _surface, _visual, _target, _composition, _context, _device })
            if (item != nint.Zero) Marshal.Release(item);
        _surface = _visual = _target = _composition = _context = _device = nint.Zero;
        _drawn = null;
        _window?.DestroyHandle();
        _window = null;
    }

    private static void Check(int result) => Marshal.ThrowExceptionForHR(result);

    private static T Method<T>(nint instance, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * nint.Size));

    private delegate int NoArguments(nint self);
    private delegate int CreateTarget(nint self, nint window, int topmost, out nint target);
    private delegate int CreateObject(nint self, out nint created);
    private delegate int CreateVirtualSurface(nint self, uint width, uint height, int format, int alphaMode, out nint surface);
    private delegate int WithObject(nint self, nint other);
    private delegate int Trim(nint self, nint rectangles, uint count);
    private delegate int BeginDraw(nint self, ref Rect update, ref Guid id, out nint updateObject, out Point offset);
    private delegate void UpdateSubresource(nint self, nint resource, uint subresource, ref Box box, nint data, uint rowPitch, uint depthPitch);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect(int left, int top, int right, int bottom)
    {
        public int Left = left, Top = top, Right = right, Bottom = bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Box
    {
        public uint Left, Top, Front, Right, Bottom, Back;
    }

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags,
        nint featureLevels, uint featureLevelCount, uint sdkVersion, out nint device, out int featureLevel, out nint context);

    [DllImport("dcomp.dll")]
    private static extern int DCompositionCreateDevice(nint dxgiDevice, ref Guid id, out nint device);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(nint window, uint key, byte alpha, uint flags);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    private static readonly Guid DxgiDeviceId = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    private static readonly Guid CompositionDeviceId = new("c37ea93a-e7aa-450d-b16f-9746cb0407f3");
    private static readonly Guid TextureId = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    private const int DriverTypeHardware = 1;
    private const uint CreateDeviceBgraSupport = 0x20;
    private const uint SdkVersion = 7;
    private const int FormatB8G8R8A8 = 87;
    private const int AlphaPremultiplied = 1;
    private const int WsPopup = unchecked((int)0x80000000);
    private const int WsExTopMost = 0x8;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExLayered = 0x80000;
    private const int WsExNoRedirectionBitmap = 0x200000;
    private const int WsExNoActivate = 0x8000000;
    private const uint LwaAlpha = 2;
    private const int SwHide = 0;
    private const int SwShowNoActivate = 4;
    private static readonly nint HwndTopMost = new(-1);
    private const uint NoSize = 1;
    private const uint NoMove = 2;
    private const uint NoActivate = 0x10;
}
