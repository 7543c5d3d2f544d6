/*
 * Reads an image's pixel size by downloading its bytes and decoding a thumbnail-width bitmap on
 * the thread pool.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Calnolin.Client.Services;

/// <summary>
/// 图片元数据：只描述「图片有多大」这一件事，不带路径；解码由 <see cref="IImageCoverDecoder"/> 负责。
/// </summary>
public readonly record struct ImageCoverSize(int PixelWidth, int PixelHeight);

/// <summary>
/// 用 <see cref="BitmapImage.DecodePixelWidth"/> 只解码出**缩略图大小**的位图，同时读得像素尺寸。
/// 解码在线程池做，只有元数据回到调用方。
/// </summary>
public sealed class BitmapImageCoverDecoder : IImageCoverDecoder
{
    private const int DecodeWidth = 220;

    public async Task<ImageCoverSize?> DecodeAsync(Uri uri, CancellationToken cancellationToken)
    {
        try
        {
            // Any download or decode failure, cancellation included, ends in the catch and yields
            // null.
            var bytes = await MediaHttp.GetBytesAsync(uri, cancellationToken);
            return await Task.Run(() =>
            {
                using var stream = new MemoryStream(bytes);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                // With only the width set the aspect ratio is kept and PixelWidth reports the
                // decoded size, so a 1000×500 source gives 220×110.
                bitmap.DecodePixelWidth = DecodeWidth;
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Freezing makes the bitmap readable from threads other than the pool thread that
                // built it.
                bitmap.Freeze();
                return new ImageCoverSize(bitmap.PixelWidth, bitmap.PixelHeight);
            }, cancellationToken);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
