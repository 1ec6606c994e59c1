using System.Windows.Media.Imaging;

namespace Gates.Desktop;

/// <summary>A received chore photo as an image the window can show.</summary>
internal static class ChorePhotoImage
{
    /// <summary>The decoded, frozen image, or null when the bytes are not an image this PC can read.</summary>
    public static BitmapImage? Decode(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException
            or ArgumentException or InvalidOperationException or IOException)
        {
            return null;
        }
    }
}
