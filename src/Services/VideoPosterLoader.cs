/*
 * Loads a video's poster image from a URI into a frozen bitmap that can be used outside the pool
 * thread that decoded it.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Calnolin.Client.Services;

/// <summary>
/// 视频封面加载：字节全部落进内存 <c>MemoryStream</c>，再在线程池解码成冻结的位图；失败时返回 null。
/// </summary>
public static class VideoPosterLoader
{
    private const int DecodeWidth = 480;

    public static async Task<BitmapImage?> LoadAsync(Uri uri, CancellationToken cancellationToken, int? decodeWidth = DecodeWidth)
    {
        try
        {
            var bytes = await MediaHttp.GetBytesAsync(uri, cancellationToken);
            return await Task.Run(() =>
            {
                using var stream = new MemoryStream(bytes);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                // A null or non-positive width decodes at full size; the default scales the image
                // to 480 pixels wide.
                if (decodeWidth is > 0) bitmap.DecodePixelWidth = decodeWidth.Value;
                // OnLoad consumes the stream during EndInit, before the using block disposes it.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }, cancellationToken);
        }
        catch (Exception)
        {
            // Any failure, cancellation included, returns null instead of throwing.
            return null;
        }
    }
}
