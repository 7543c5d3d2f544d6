/*
 * Reads an image file into a 320-pixel-wide frozen bitmap, returning null on any read or decode
 * error.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Calnolin.Client.ViewModels;

/// <summary>Loads a small, frozen thumbnail from a local file; null when it cannot be read.</summary>
internal static class CreativeThumbnail
{
    public static ImageSource? Load(string path)
    {
        try
        {
            // The share flags let the file open while another process writes or deletes it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes fully before the using block disposes the stream.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 320;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (System.Exception)
        {
            return null;
        }
    }
}
