/*
 * Plain records for a stored knowledge document and for a scored search hit that points back to
 * its document through DocumentId.
 */
namespace Calnolin.Client.Services;

public sealed class LocalKnowledgeDocument
{
    public long Id { get; init; }
    public string Title { get; init; } = "";
    public string Source { get; init; } = "";
    public int ChunkCount { get; init; }
    public string CreatedAt { get; init; } = "";
    public string Content { get; init; } = "";
}

public sealed class LocalKnowledgeHit
{
    public double Score { get; init; }
    public long DocumentId { get; init; }
    public string Title { get; init; } = "";
    public string Source { get; init; } = "";
    public string Text { get; init; } = "";
}
