/*
 * Maps the image and video file extensions the library accepts to MIME types, so callers can
 * filter local files and label them. Lookups use the extension that Path.GetExtension returns,
 * with its leading dot, and ignore case.
 */
namespace Calnolin.Client.Services;

/// <summary>
/// 素材库接受的本地文件类型（素材库文件选择框也用它）及其 MIME。
/// </summary>
public static class LocalMediaFiles
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "clip.MOV" matches ".mov". A path with no extension
    /// yields an empty extension and matches nothing.
    /// </summary>
    private static readonly Dictionary<string, string> Mimes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".bmp"] = "image/bmp",
        [".heic"] = "image/heic",
        [".svg"] = "image/svg+xml",
        [".mp4"] = "video/mp4",
        [".mov"] = "video/quicktime",
        [".avi"] = "video/x-msvideo",
        [".mkv"] = "video/x-matroska",
        [".m4v"] = "video/x-m4v",
        [".webm"] = "video/webm",
    };

    /// <summary>The extensions with their dot, images first, in the order listed above.</summary>
    public static IEnumerable<string> Extensions => Mimes.Keys;

    public static bool IsSupported(string path) => Mimes.ContainsKey(Path.GetExtension(path));

    /// <summary>An unsupported extension gives application/octet-stream.</summary>
    public static string MimeOf(string path) =>
        Mimes.TryGetValue(Path.GetExtension(path), out var mime) ? mime : "application/octet-stream";
}
