/*
 * Records for a stored media asset and for the row counts of the local library.
 */
namespace Calnolin.Client.Services;

public sealed class LocalMediaAsset
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public string Mime { get; init; } = "";
    public string TagsJson { get; init; } = "[]";
    public string Description { get; init; } = "";
    public string CreatedAt { get; init; } = "";
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Falls back to the file path when there is no description.
    /// </summary>
    public string Summary => Description.Length > 0 ? Description : Path;
    /// <summary>
    /// Classifies by MIME prefix, case-sensitively: "video/mp4" gives "video", "image/png" gives
    /// "image", anything else "file".
    /// </summary>
    public string MediaType => Mime.StartsWith("video/", StringComparison.Ordinal) ? "video" : Mime.StartsWith("image/", StringComparison.Ordinal) ? "image" : "file";
    public bool IsImage => MediaType == "image";
}

public sealed class LocalLibraryCounts
{
    public long Products { get; init; }
    public long KnowledgeDocuments { get; init; }
    public long KnowledgeChunks { get; init; }
    public long MediaAssets { get; init; }
}
