/*
 * Persists chat sessions as one JSON list in a file, by default under local application data.
 * Loads and saves share a single-permit semaphore, so a read never interleaves with a write. A
 * save keeps only the most recently updated sessions, writes them to a temporary file and then
 * moves that file over the target. A missing file, or one that fails to read or parse, loads as an
 * empty list.
 */
using System.Text.Json;

namespace Calnolin.Client.Services;
public sealed record ChatMessageRecord(string Role, string Content, DateTimeOffset CreatedAt, bool Failed);
/// <summary>
/// UpdatedLabel converts UpdatedAt to local time before formatting it as month-day hour:minute.
/// </summary>
public sealed record ChatSessionRecord(string Id, string Title, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, List<ChatMessageRecord> Messages) { public string UpdatedLabel => UpdatedAt.ToLocalTime().ToString("MM-dd HH:mm"); }
public sealed class ChatHistoryStore
{
    public const int MaxSessions = 50;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    public ChatHistoryStore(string? path = null) => _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnolin", "chat-history.json");
    public async Task<List<ChatSessionRecord>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<List<ChatSessionRecord>>(await File.ReadAllTextAsync(_path, cancellationToken)) ?? [] : []; }
        catch (Exception ex) when (ex is JsonException or IOException) { return []; }
        finally { _gate.Release(); }
    }
    public async Task SaveAsync(IEnumerable<ChatSessionRecord> sessions, CancellationToken cancellationToken = default)
    {
        // Sorting and trimming run before the gate is taken; given 60 sessions, only the 50 with
        // the latest UpdatedAt are written.
        var ordered = sessions.OrderByDescending(s => s.UpdatedAt).Take(MaxSessions).ToList();
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(ordered), cancellationToken);
            // Overwrite is true, so an existing history file is replaced by the fully written
            // temporary file.
            File.Move(temp, _path, true);
        }
        finally { _gate.Release(); }
    }
}
