using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Gates.Desktop;

/// <summary>A PNG of a window as it looks now, at the screen's own resolution, for a feedback report.</summary>
internal static class WindowScreenshot
{
    public static byte[] Capture(Window window) => Png(Render(window, window));

    /// <summary>A browser draws outside WPF's own rendering, so each one that is showing is captured
    /// from the browser and laid over the window where it stands.</summary>
    public static async Task<byte[]> CaptureAsync(Window window, IReadOnlyList<WebView2CompositionControl> browsers)
    {
        var pages = new List<(BitmapSource Image, Rect Bounds)>();
        foreach (var browser in browsers)
        {
            if (browser.CoreWebView2 is not { } core || !browser.IsVisible) continue;
            using var stream = new MemoryStream();
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            stream.Position = 0;
            var page = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var bounds = browser.TransformToAncestor(window).TransformBounds(new Rect(browser.RenderSize));
            pages.Add((page, bounds));
        }

        var composed = new DrawingVisual();
        using (var context = composed.RenderOpen())
        {
            context.DrawImage(Render(window, window), new Rect(0, 0, window.ActualWidth, window.ActualHeight));
            foreach (var (image, bounds) in pages)
                context.DrawImage(image, bounds);
        }
        return Png(Render(composed, window));
    }

    internal static RenderTargetBitmap Render(Visual visual, Window window)
    {
        var dpi = VisualTreeHelper.GetDpi(window);
        var bitmap = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(window.ActualWidth * dpi.DpiScaleX)),
            Math.Max(1, (int)Math.Ceiling(window.ActualHeight * dpi.DpiScaleY)),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return bitmap;
    }

    private static byte[] Png(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
