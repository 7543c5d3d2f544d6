/*
 * Gets an image's size from its URI; callers must handle a null result.
 */
namespace Calnolin.Client.Services;

/// <summary>
/// 读取远程图片的像素尺寸（案例库封面排版用）。
/// </summary>
public interface IImageCoverDecoder
{
    Task<ImageCoverSize?> DecodeAsync(Uri uri, CancellationToken cancellationToken = default);
}
