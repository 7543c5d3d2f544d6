/*
 * Keeps knowledge documents, per-account products and media records in one local SQLite file, and
 * answers text and vector searches over them. Each public member runs its SQL through UseAsync,
 * which first awaits the one-time schema setup, then takes a one-slot semaphore and runs the work
 * on the thread pool, so no two calls ever touch the shared connection at once. Knowledge import
 * parses a file, splits it into overlapping chunks and embeds them before taking the semaphore,
 * then replaces any document with the same full path in one transaction. Every search builds its
 * WHERE clause and score through TextFilter, and knowledge search can add a cosine ranking fused
 * by reciprocal rank. DisposeAsync closes the connection under the same semaphore.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Calnolin.Client.Services;

/// <summary>
/// 本地三库（知识、产品、素材）与设置，保存在用户本机的一个 SQLite 文件里，全文搜索用 FTS5。
/// </summary>
/// <remarks>
/// Schema: <c>settings(key, value)</c>; <c>knowledge_documents(id, title, source, content, chunk_count,
/// created_at)</c> and <c>knowledge_chunks(id, document_id, position, text, embedding)</c>, the embedding a
/// float32 blob when a provider is given; <c>products(id, account_id, sku, name, price_cents, stock,
/// category, attributes_json)</c>, SKU unique per account; <c>media_assets(id, name, path, mime, tags_json,
/// description, created_at)</c>. Each searchable table has a <c>*_fts</c> FTS5 table of one column
/// <c>body</c>, rowid = the row's id, kept by triggers. The trigram tokenizer finds any substring of three
/// or more characters, which suits Chinese text with no spaces; a shorter term (two-character Chinese words
/// are common) is matched with LIKE over the same table. Calls made before <see cref="InitializeAsync"/>
/// has finished wait for it, and one connection serves every call in turn, off the calling thread.
/// </remarks>
public sealed class LocalLibraryService : IAsyncDisposable
{
    /// <summary>
    /// Windows start every 450 characters (500 minus 50). For a 1,000-character text, Chunk cuts
    /// 0–500, 450–950 and a last 100-character piece at 900–1000.
    /// </summary>
    private const int ChunkLength = 500;
    private const int ChunkOverlap = 50;

    /// <summary>What a row's <c>*_fts</c> body holds, written by its insert and update triggers.</summary>
    private const string ProductFtsBody = "new.name || ' ' || new.sku || ' ' || new.category || ' ' || " +
        "(SELECT coalesce(group_concat(key || ' ' || value, ' '), '') FROM json_each(new.attributes_json))";
    /// <summary>
    /// Triggers splice these into their SQL as text. json_each turns attributes {"color":"red"}
    /// into "color red" and tags ["a","b"] into "a b". coalesce keeps the body non-NULL for an
    /// empty object or array, because a NULL part would make the whole || concatenation NULL.
    /// attributes_json and tags_json must be valid JSON, or json_each raises an error inside the
    /// trigger and the insert or update fails.
    /// </summary>
    private const string MediaFtsBody = "new.name || ' ' || new.description || ' ' || " +
        "(SELECT coalesce(group_concat(value, ' '), '') FROM json_each(new.tags_json))";

    /// <summary>
    /// Runs as one batch on every open; IF NOT EXISTS leaves an existing file's tables as they are.
    /// knowledge_chunks has no update trigger, because this class only ever inserts and deletes
    /// chunks. Products and media rebuild their FTS row on update by deleting it and then inserting
    /// it again. There is no foreign key, so a document's chunks must be deleted explicitly.
    /// </summary>
    private const string Schema = $"""
        PRAGMA journal_mode = WAL;
        CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS knowledge_documents (
            id INTEGER PRIMARY KEY, title TEXT NOT NULL, source TEXT NOT NULL, content TEXT NOT NULL,
            chunk_count INTEGER NOT NULL, created_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS knowledge_documents_source ON knowledge_documents (source);
        CREATE TABLE IF NOT EXISTS knowledge_chunks (
            id INTEGER PRIMARY KEY, document_id INTEGER NOT NULL, position INTEGER NOT NULL,
            text TEXT NOT NULL, embedding BLOB);
        CREATE INDEX IF NOT EXISTS knowledge_chunks_document ON knowledge_chunks (document_id);
        CREATE VIRTUAL TABLE IF NOT EXISTS knowledge_chunks_fts USING fts5 (body, tokenize = 'trigram');
        CREATE TRIGGER IF NOT EXISTS knowledge_chunks_ai AFTER INSERT ON knowledge_chunks BEGIN
            INSERT INTO knowledge_chunks_fts (rowid, body) VALUES (new.id, new.text); END;
        CREATE TRIGGER IF NOT EXISTS knowledge_chunks_ad AFTER DELETE ON knowledge_chunks BEGIN
            DELETE FROM knowledge_chunks_fts WHERE rowid = old.id; END;

        CREATE TABLE IF NOT EXISTS products (
            id INTEGER PRIMARY KEY, account_id INTEGER NOT NULL, sku TEXT NOT NULL, name TEXT NOT NULL,
            price_cents INTEGER NOT NULL, stock INTEGER NOT NULL, category TEXT NOT NULL,
            attributes_json TEXT NOT NULL, UNIQUE (account_id, sku));
        CREATE VIRTUAL TABLE IF NOT EXISTS products_fts USING fts5 (body, tokenize = 'trigram');
        CREATE TRIGGER IF NOT EXISTS products_ai AFTER INSERT ON products BEGIN
            INSERT INTO products_fts (rowid, body) VALUES (new.id, {ProductFtsBody}); END;
        CREATE TRIGGER IF NOT EXISTS products_ad AFTER DELETE ON products BEGIN
            DELETE FROM products_fts WHERE rowid = old.id; END;
        CREATE TRIGGER IF NOT EXISTS products_au AFTER UPDATE ON products BEGIN
            DELETE FROM products_fts WHERE rowid = old.id;
            INSERT INTO products_fts (rowid, body) VALUES (new.id, {ProductFtsBody}); END;

        CREATE TABLE IF NOT EXISTS media_assets (
            id INTEGER PRIMARY KEY, name TEXT NOT NULL, path TEXT NOT NULL, mime TEXT NOT NULL,
            tags_json TEXT NOT NULL, description TEXT NOT NULL, created_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS media_assets_path ON media_assets (path);
        CREATE VIRTUAL TABLE IF NOT EXISTS media_assets_fts USING fts5 (body, tokenize = 'trigram');
        CREATE TRIGGER IF NOT EXISTS media_assets_ai AFTER INSERT ON media_assets BEGIN
            INSERT INTO media_assets_fts (rowid, body) VALUES (new.id, {MediaFtsBody}); END;
        CREATE TRIGGER IF NOT EXISTS media_assets_ad AFTER DELETE ON media_assets BEGIN
            DELETE FROM media_assets_fts WHERE rowid = old.id; END;
        CREATE TRIGGER IF NOT EXISTS media_assets_au AFTER UPDATE ON media_assets BEGIN
            DELETE FROM media_assets_fts WHERE rowid = old.id;
            INSERT INTO media_assets_fts (rowid, body) VALUES (new.id, {MediaFtsBody}); END;
        """;

    /// <summary>
    /// The order must match ReadProduct's ordinals. SearchProductsAsync appends a score column
    /// after these, and ReadProduct never reads it.
    /// </summary>
    private const string ProductColumns = "p.id, p.account_id, p.sku, p.name, p.price_cents, p.stock, p.category, p.attributes_json";
    /// <summary>
    /// The order must match ReadMedia's ordinals; the score column that SearchMediaAsync appends is
    /// ignored.
    /// </summary>
    private const string MediaColumns = "m.id, m.name, m.path, m.mime, m.tags_json, m.description, m.created_at";
    /// <summary>
    /// ReadHit reads by ordinal: 1 is the document id and 4 is the text. Column 0, the chunk id, is
    /// read by the callers, and text search appends its score as column 5.
    /// </summary>
    private const string HitColumns = "c.id, c.document_id, d.title, d.source, c.text";

    private readonly string _path;
    /// <summary>
    /// When null, chunks are stored with a NULL embedding, and search skips the vector ranking.
    /// </summary>
    private readonly IEmbeddingProvider? _embeddings;
    /// <summary>
    /// Holds the setup task, so the schema runs once and every caller awaits the same task. If
    /// opening fails, the faulted task stays cached and later calls get the same exception without
    /// retrying.
    /// </summary>
    private readonly Lazy<Task> _initialization;
    /// <summary>
    /// One slot: every piece of work on the single connection runs in turn. DisposeAsync takes it
    /// too, so closing waits for a running call to finish.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Assigned only after the schema has run, and set back to null by DisposeAsync.
    /// </summary>
    private SqliteConnection? _connection;

    /// <summary>
    /// <paramref name="databasePath"/> 为 null 时使用 %LOCALAPPDATA%\Calnolin\local-library.db；
    /// <paramref name="embeddings"/> 为 null 时只做全文搜索。
    /// </summary>
    public LocalLibraryService(string? databasePath, IEmbeddingProvider? embeddings)
    {
        _path = databasePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnolin", "local-library.db");
        _embeddings = embeddings;
        // The constructor touches no disk; the file opens on the first InitializeAsync call or on
        // the first member that uses the database.
        _initialization = new Lazy<Task>(InitializeCoreAsync);
    }

    /// <summary>打开（必要时创建）数据库。可重复调用；其他成员也会先等它完成。</summary>
    public Task InitializeAsync() => _initialization.Value;

    private async Task InitializeCoreAsync()
    {
        // SQLite creates a missing database file but not missing folders, so the folder is created
        // first. GetFullPath resolves a relative path against the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // With pooling off, disposing the connection really closes the file instead of returning
        // it to a pool.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ToString());
        await connection.OpenAsync();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = Schema;
            await command.ExecuteNonQueryAsync();
        }
        // Published only after the schema succeeds, so UseAsync never sees a connection without
        // tables.
        _connection = connection;
    }

    /// <summary>
    /// Initialization is awaited before the semaphore is taken, so a slow first open never holds
    /// the slot.
    /// </summary>
    private async Task<T> UseAsync<T>(Func<SqliteConnection, T> work)
    {
        await InitializeAsync();
        await _gate.WaitAsync();
        try
        {
            // Task.Run keeps the synchronous ADO.NET calls off the calling thread. After
            // DisposeAsync the null connection throws ObjectDisposedException inside the task, and
            // the finally block still releases the slot.
            return await Task.Run(() => work(_connection ?? throw new ObjectDisposedException(nameof(LocalLibraryService))));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Null values become DBNull.Value, the ADO.NET form of SQL NULL. That is how an optional
    /// filter such as a null $category reaches SQL as NULL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Disposes the command it is given, so each call needs a fresh command. All rows are read
    /// eagerly, which closes the reader before the semaphore is released.
    /// </summary>
    private static List<T> ReadAll<T>(SqliteCommand command, Func<SqliteDataReader, T> map)
    {
        using (command)
        using (var reader = command.ExecuteReader())
        {
            var rows = new List<T>();
            while (reader.Read()) rows.Add(map(reader));
            return rows;
        }
    }

    /// <summary>
    /// Used for count(*), EXISTS and RETURNING id. A query with no row returns null, and Convert
    /// turns null into 0.
    /// </summary>
    private static long Scalar(SqliteCommand command)
    {
        using (command) return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the affected-row count. Callers mostly ignore it, but it gives UseAsync a result
    /// type.
    /// </summary>
    private static int Execute(SqliteCommand command)
    {
        using (command) return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Local time with no offset, as fixed-width text whose string order matches time order.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Adds the search condition on <paramref name="table"/> (an FTS5 trigram table) to the command
    /// and returns it with a score expression, larger for a better match. Terms of three or more
    /// characters go to MATCH as quoted phrases; shorter ones are LIKE conditions; all must match.
    /// </summary>
    private static (string Where, string Score) TextFilter(SqliteCommand command, string table, string query)
    {
        // With a null separator array, Split breaks on any whitespace. Example: "手机 防水壳 蓝" gives
        // 手机 (2), 防水壳 (3) and 蓝 (1). $match becomes "防水壳", $like0 becomes %手机% and $like1 becomes
        // %蓝%, and all three conditions are joined with AND. Length counts UTF-16 units, so an
        // emoji counts as two.
        var terms = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var conditions = new List<string>();
        // Wrapping each term in double quotes, with inner quotes doubled, makes it a literal FTS5
        // string. Words such as OR or NEAR and characters such as * are then matched as text, not
        // as syntax. Space-separated phrases all have to match.
        var phrases = terms.Where(t => t.Length >= 3).Select(t => "\"" + t.Replace("\"", "\"\"") + "\"").ToArray();
        if (phrases.Length > 0)
        {
            conditions.Add($"{table} MATCH $match");
            command.Parameters.AddWithValue("$match", string.Join(' ', phrases));
        }
        var shortTerms = terms.Where(t => t.Length < 3).ToArray();
        for (int i = 0; i < shortTerms.Length; i++)
        {
            // Backslashes are escaped first, so the escapes added for % and _ are not doubled. For
            // example, 5% becomes %5\%%.
            conditions.Add($"{table}.body LIKE $like{i} ESCAPE '\\'");
            command.Parameters.AddWithValue("$like" + i, "%" + shortTerms[i].Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
        }
        // An empty or whitespace-only query gives the condition 0, which matches no rows, so the
        // search returns an empty list.
        if (conditions.Count == 0) conditions.Add("0");
        // FTS5 rank is lower for a better match, so it is negated for ORDER BY score DESC. Without
        // MATCH there is no rank, so the constant 0.0 leaves the order to id DESC, newest first.
        return (string.Join(" AND ", conditions), phrases.Length > 0 ? $"-{table}.rank" : "0.0");
    }

    // ───── 设置 ─────

    public Task<string?> GetSettingAsync(string key) => UseAsync(c =>
    {
        using var command = Command(c, "SELECT value FROM settings WHERE key = $key", ("$key", key));
        // A missing key gives no row, so ExecuteScalar returns null. The NOT NULL column rules out
        // DBNull.
        return command.ExecuteScalar() as string;
    });

    /// <summary>
    /// excluded is the row the INSERT proposed, so an existing key gets the new value.
    /// </summary>
    public Task SetSettingAsync(string key, string value) => UseAsync(c => Execute(Command(c,
        "INSERT INTO settings (key, value) VALUES ($key, $value) ON CONFLICT (key) DO UPDATE SET value = excluded.value",
        ("$key", key), ("$value", value))));

    /// <summary>
    /// Scalar subqueries always return exactly one row, so [0] exists even when every table is
    /// empty.
    /// </summary>
    public Task<LocalLibraryCounts> CountsAsync() => UseAsync(c => ReadAll(Command(c,
        "SELECT (SELECT count(*) FROM products), (SELECT count(*) FROM knowledge_documents), " +
        "(SELECT count(*) FROM knowledge_chunks), (SELECT count(*) FROM media_assets)"),
        r => new LocalLibraryCounts
        {
            Products = r.GetInt64(0),
            KnowledgeDocuments = r.GetInt64(1),
            KnowledgeChunks = r.GetInt64(2),
            MediaAssets = r.GetInt64(3),
        })[0]);

    // ───── 知识库 ─────

    /// <summary>
    /// 解析文件、切片（有向量服务时逐片向量化）后保存。同一路径再次导入时替换原文档，
    /// 因为监听目录会在文件每次变化时再报一次。
    /// </summary>
    public async Task ImportKnowledgeFileAsync(string path)
    {
        // The full path is the replacement key, so the same file reached through another relative
        // path still replaces its earlier import.
        var source = Path.GetFullPath(path);
        var content = await LocalDocumentParser.ParseAsync(source);
        var chunks = Chunk(content);
        // Embedding runs before UseAsync, so the slow call never holds the semaphore. Text with no
        // chunks skips the call, and vectors[i] lines up with chunks[i].
        IReadOnlyList<float[]>? vectors = _embeddings is not null && chunks.Count > 0
            ? await _embeddings.EmbedAsync(chunks)
            : null;
        await UseAsync(c =>
        {
            // Deleting the old rows and inserting the new ones is atomic. An exception before
            // Commit rolls the transaction back on dispose, and the earlier version stays in
            // place.
            using var transaction = c.BeginTransaction();
            // ReadAll collects the ids and closes its reader before any row is deleted.
            foreach (var id in ReadAll(Command(c, "SELECT id FROM knowledge_documents WHERE source = $source", ("$source", source)), r => r.GetInt64(0)))
                DeleteKnowledgeDocument(c, id);
            var documentId = Scalar(Command(c,
                "INSERT INTO knowledge_documents (title, source, content, chunk_count, created_at) " +
                "VALUES ($title, $source, $content, $count, $now) RETURNING id",
                ("$title", Path.GetFileName(source)), ("$source", source), ("$content", content),
                ("$count", chunks.Count), ("$now", Now())));
            for (int i = 0; i < chunks.Count; i++)
                Execute(Command(c,
                    "INSERT INTO knowledge_chunks (document_id, position, text, embedding) VALUES ($document, $position, $text, $embedding)",
                    ("$document", documentId), ("$position", i), ("$text", chunks[i]),
                    ("$embedding", vectors is null ? null : MemoryMarshal.AsBytes(vectors[i].AsSpan()).ToArray())));
            transaction.Commit();
            // The id only gives UseAsync a result type; ImportKnowledgeFileAsync returns nothing.
            return documentId;
        });
    }

    /// <summary>Windows of <see cref="ChunkLength"/> characters, each overlapping the last by <see cref="ChunkOverlap"/>.</summary>
    private static List<string> Chunk(string text)
    {
        var chunks = new List<string>();
        for (int start = 0; start < text.Length; start += ChunkLength - ChunkOverlap)
        {
            // Each piece is trimmed, so stored chunks can be shorter than 500 characters, and a
            // window of only whitespace is dropped.
            var piece = text.Substring(start, Math.Min(ChunkLength, text.Length - start)).Trim();
            if (piece.Length > 0) chunks.Add(piece);
            // Stops once a window reaches the end. A 500-character text therefore gives one chunk,
            // not an extra tail overlapped by it. Empty text never enters the loop and is stored
            // with chunk_count 0.
            if (start + ChunkLength >= text.Length) break;
        }
        return chunks;
    }

    /// <summary>
    /// Each row carries the full content, newest first.
    /// </summary>
    public Task<IReadOnlyList<LocalKnowledgeDocument>> ListKnowledgeDocumentsAsync(int limit, int offset) =>
        UseAsync<IReadOnlyList<LocalKnowledgeDocument>>(c => ReadAll(Command(c,
            "SELECT id, title, source, chunk_count, created_at, content FROM knowledge_documents ORDER BY id DESC LIMIT $limit OFFSET $offset",
            ("$limit", limit), ("$offset", offset)), ReadDocument));

    /// <summary>
    /// Returns null when no document has the id.
    /// </summary>
    public Task<LocalKnowledgeDocument?> GetKnowledgeDocumentAsync(long id) => UseAsync(c => ReadAll(Command(c,
        "SELECT id, title, source, chunk_count, created_at, content FROM knowledge_documents WHERE id = $id",
        ("$id", id)), ReadDocument).FirstOrDefault());

    /// <summary>
    /// The ordinals match both SELECTs above, which put content last.
    /// </summary>
    private static LocalKnowledgeDocument ReadDocument(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Title = r.GetString(1),
        Source = r.GetString(2),
        ChunkCount = r.GetInt32(3),
        CreatedAt = r.GetString(4),
        Content = r.GetString(5),
    };

    /// <summary>删除文档及其所有片段。</summary>
    public Task DeleteKnowledgeDocumentAsync(long id) => UseAsync(c =>
    {
        using var transaction = c.BeginTransaction();
        DeleteKnowledgeDocument(c, id);
        transaction.Commit();
        // The id is returned only to give UseAsync a result type.
        return id;
    });

    /// <summary>
    /// The chunks go first, and their delete trigger clears the FTS rows. The caller provides the
    /// transaction.
    /// </summary>
    private static void DeleteKnowledgeDocument(SqliteConnection c, long id)
    {
        Execute(Command(c, "DELETE FROM knowledge_chunks WHERE document_id = $id", ("$id", id)));
        Execute(Command(c, "DELETE FROM knowledge_documents WHERE id = $id", ("$id", id)));
    }

    /// <summary>
    /// 全文搜索片段；有向量服务时再按与查询的余弦相似度取同样多的片段，两份排名按
    /// 倒数排名融合（1/(60+名次) 之和）合成一份。
    /// </summary>
    public async Task<IReadOnlyList<LocalKnowledgeHit>> SearchKnowledgeAsync(string query, int limit)
    {
        // Each hit keeps its chunk id, so it can be matched with the vector ranking when the two
        // are fused.
        var textHits = await UseAsync(c =>
        {
            using var command = c.CreateCommand();
            var (where, score) = TextFilter(command, "knowledge_chunks_fts", query);
            command.CommandText =
                $"SELECT {HitColumns}, {score} AS score FROM knowledge_chunks_fts " +
                "JOIN knowledge_chunks c ON c.id = knowledge_chunks_fts.rowid JOIN knowledge_documents d ON d.id = c.document_id " +
                $"WHERE {where} ORDER BY score DESC, c.id DESC LIMIT $limit";
            command.Parameters.AddWithValue("$limit", limit);
            return ReadAll(command, r => (ChunkId: r.GetInt64(0), Hit: ReadHit(r, r.GetDouble(5))));
        });
        // Without embeddings, hits come back in FTS order with their raw scores: negated rank, or
        // 0.0 for short terms only.
        if (_embeddings is null) return textHits.Select(h => h.Hit).ToList();

        // The query is embedded outside the semaphore, like the chunks during import.
        var vector = (await _embeddings.EmbedAsync([query]))[0];
        var similar = await UseAsync(c =>
        {
            // Every stored vector is loaded and scored in memory. NaN scores are dropped: other
            // lengths or zero vectors.
            var best = ReadAll(Command(c, "SELECT id, embedding FROM knowledge_chunks WHERE embedding IS NOT NULL"),
                    r => (Id: r.GetInt64(0), Score: Cosine(vector, MemoryMarshal.Cast<byte, float>((byte[])r.GetValue(1)))))
                .Where(s => !double.IsNaN(s.Score))
                .OrderByDescending(s => s.Score).Take(limit).ToList();
            // One extra query fetches each chosen chunk's fields. The row is still there, because
            // its id was read under the same semaphore.
            return best.Select(s => (ChunkId: s.Id, Hit: ReadAll(Command(c,
                $"SELECT {HitColumns} FROM knowledge_chunks c JOIN knowledge_documents d ON d.id = c.document_id WHERE c.id = $id",
                ("$id", s.Id)), r => ReadHit(r, s.Score))[0])).ToList();
        });

        // A chunk at 0-based place i in a list gains 1/(61+i). Example: first in the text list and
        // third in the vector list gives 1/61 + 1/63 ≈ 0.0323, which beats 1/61 ≈ 0.0164 for first
        // in one list only. The stored hit is the one from the later list, and the fused value
        // replaces its score.
        var fused = new Dictionary<long, (LocalKnowledgeHit Hit, double Score)>();
        foreach (var ranking in new[] { textHits, similar })
            for (int i = 0; i < ranking.Count; i++)
            {
                var (chunkId, hit) = ranking[i];
                var previous = fused.TryGetValue(chunkId, out var entry) ? entry.Score : 0;
                fused[chunkId] = (hit, previous + 1.0 / (60 + i + 1));
            }
        // The union can hold up to twice the limit, so it is cut back. The returned Score is the
        // fused value, not the rank or the cosine.
        return fused.Values.OrderByDescending(f => f.Score).Take(limit)
            .Select(f => new LocalKnowledgeHit { Score = f.Score, DocumentId = f.Hit.DocumentId, Title = f.Hit.Title, Source = f.Hit.Source, Text = f.Hit.Text })
            .ToList();
    }

    /// <summary>
    /// Column 0, the chunk id, is read by the callers, not here.
    /// </summary>
    private static LocalKnowledgeHit ReadHit(SqliteDataReader r, double score) => new()
    {
        Score = score,
        DocumentId = r.GetInt64(1),
        Title = r.GetString(2),
        Source = r.GetString(3),
        Text = r.GetString(4),
    };

    /// <summary>NaN when the lengths differ (a vector from another model) or a vector is zero.</summary>
    private static double Cosine(float[] a, ReadOnlySpan<float> b)
    {
        // Example: [1,0] against [1,1] gives dot 1, na 1 and nb 2, so 1/√2 ≈ 0.707. Results lie
        // between −1 and 1.
        if (a.Length != b.Length) return double.NaN;
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }
        // A zero vector makes this 0/0, which gives NaN.
        return dot / Math.Sqrt(na * nb);
    }

    // ───── 产品库（按账户） ─────

    public Task<IReadOnlyList<LocalProduct>> ListProductsAsync(long accountId, string? category, int limit, int offset) =>
        UseAsync<IReadOnlyList<LocalProduct>>(c => ReadAll(Command(c,
            $"SELECT {ProductColumns} FROM products p WHERE p.account_id = $account AND ($category IS NULL OR p.category = $category) " +
            "ORDER BY p.id DESC LIMIT $limit OFFSET $offset",
            ("$account", accountId), ("$category", category), ("$limit", limit), ("$offset", offset)), ReadProduct));

    /// <summary>
    /// Uses the same filter as ListProductsAsync, so counts and pages agree. A null category counts
    /// every category, while an empty string counts only products with an empty category.
    /// </summary>
    public Task<long> CountProductsAsync(long accountId, string? category) => UseAsync(c => Scalar(Command(c,
        "SELECT count(*) FROM products WHERE account_id = $account AND ($category IS NULL OR category = $category)",
        ("$account", accountId), ("$category", category))));

    /// <summary>该账户全部产品的分类（去重、不含空分类）。</summary>
    public Task<IReadOnlyList<string>> ListProductCategoriesAsync(long accountId) =>
        UseAsync<IReadOnlyList<string>>(c => ReadAll(Command(c,
            "SELECT DISTINCT category FROM products WHERE account_id = $account AND category <> '' ORDER BY category",
            ("$account", accountId)), r => r.GetString(0)));

    /// <summary>
    /// The FTS table covers every account, so matches from other accounts are dropped by the
    /// account condition before LIMIT.
    /// </summary>
    public Task<IReadOnlyList<LocalProduct>> SearchProductsAsync(long accountId, string query, int limit) =>
        UseAsync<IReadOnlyList<LocalProduct>>(c =>
        {
            using var command = c.CreateCommand();
            var (where, score) = TextFilter(command, "products_fts", query);
            command.CommandText =
                $"SELECT {ProductColumns}, {score} AS score FROM products_fts JOIN products p ON p.id = products_fts.rowid " +
                $"WHERE p.account_id = $account AND {where} ORDER BY score DESC, p.id DESC LIMIT $limit";
            command.Parameters.AddWithValue("$account", accountId);
            command.Parameters.AddWithValue("$limit", limit);
            return ReadAll(command, ReadProduct);
        });

    /// <summary>
    /// excludeId lets an edit ignore the product's own row; for a new product, pass an id no row
    /// has.
    /// </summary>
    public Task<bool> ProductSkuExistsAsync(long accountId, string sku, long excludeId) => UseAsync(c => Scalar(Command(c,
        "SELECT EXISTS (SELECT 1 FROM products WHERE account_id = $account AND sku = $sku AND id <> $exclude)",
        ("$account", accountId), ("$sku", sku), ("$exclude", excludeId))) != 0);

    /// <summary>按 Id 更新产品（账户不变）。</summary>
    public Task UpdateProductAsync(LocalProduct p) => UseAsync(c => Execute(Command(c,
        "UPDATE products SET sku = $sku, name = $name, price_cents = $price, stock = $stock, category = $category, " +
        "attributes_json = $attributes WHERE id = $id",
        ("$id", p.Id), ("$sku", p.Sku), ("$name", p.Name), ("$price", p.PriceCents), ("$stock", p.Stock),
        ("$category", p.Category), ("$attributes", p.AttributesJson))));

    /// <summary>新增产品；同一账户下 SKU 已存在时更新那一条。</summary>
    public Task UpsertProductAsync(LocalProduct p) => UseAsync(c => Execute(Command(c,
        "INSERT INTO products (account_id, sku, name, price_cents, stock, category, attributes_json) " +
        "VALUES ($account, $sku, $name, $price, $stock, $category, $attributes) ON CONFLICT (account_id, sku) DO UPDATE SET " +
        "name = excluded.name, price_cents = excluded.price_cents, stock = excluded.stock, category = excluded.category, " +
        "attributes_json = excluded.attributes_json",
        ("$account", p.AccountId), ("$sku", p.Sku), ("$name", p.Name), ("$price", p.PriceCents), ("$stock", p.Stock),
        ("$category", p.Category), ("$attributes", p.AttributesJson))));

    /// <summary>
    /// The delete trigger removes the product's FTS row as well.
    /// </summary>
    public Task DeleteProductAsync(long id) => UseAsync(c => Execute(Command(c, "DELETE FROM products WHERE id = $id", ("$id", id))));

    /// <summary>
    /// Reads only the first eight columns, so the score column of search results is ignored.
    /// </summary>
    private static LocalProduct ReadProduct(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        AccountId = r.GetInt64(1),
        Sku = r.GetString(2),
        Name = r.GetString(3),
        PriceCents = r.GetInt64(4),
        Stock = r.GetInt32(5),
        Category = r.GetString(6),
        AttributesJson = r.GetString(7),
    };

    // ───── 素材库（只记录文件路径，不动文件本身） ─────

    public Task<IReadOnlyList<LocalMediaAsset>> ListMediaAsync(int limit, int offset) =>
        UseAsync<IReadOnlyList<LocalMediaAsset>>(c => ReadAll(Command(c,
            $"SELECT {MediaColumns} FROM media_assets m ORDER BY m.id DESC LIMIT $limit OFFSET $offset",
            ("$limit", limit), ("$offset", offset)), ReadMedia));

    /// <summary>按名称、标签与描述搜索。</summary>
    public Task<IReadOnlyList<LocalMediaAsset>> SearchMediaAsync(string query, int limit) =>
        UseAsync<IReadOnlyList<LocalMediaAsset>>(c =>
        {
            // Searches the name, description and tag values that MediaFtsBody writes.
            using var command = c.CreateCommand();
            var (where, score) = TextFilter(command, "media_assets_fts", query);
            command.CommandText =
                $"SELECT {MediaColumns}, {score} AS score FROM media_assets_fts JOIN media_assets m ON m.id = media_assets_fts.rowid " +
                $"WHERE {where} ORDER BY score DESC, m.id DESC LIMIT $limit";
            command.Parameters.AddWithValue("$limit", limit);
            return ReadAll(command, ReadMedia);
        });

    /// <summary>
    /// Compares the whole string with SQLite's default binary collation, so paths that differ only
    /// in letter case count as different.
    /// </summary>
    public Task<bool> MediaPathExistsAsync(string fullPath) => UseAsync(c => Scalar(Command(c,
        "SELECT EXISTS (SELECT 1 FROM media_assets WHERE path = $path)", ("$path", fullPath))) != 0);

    /// <summary>
    /// The path index is not unique, so this insert accepts a path that already exists;
    /// MediaPathExistsAsync is a separate call.
    /// </summary>
    public Task AddMediaAsync(LocalMediaAsset asset) => UseAsync(c => Execute(Command(c,
        "INSERT INTO media_assets (name, path, mime, tags_json, description, created_at) " +
        "VALUES ($name, $path, $mime, $tags, $description, $now)",
        ("$name", asset.Name), ("$path", asset.Path), ("$mime", asset.Mime), ("$tags", asset.TagsJson),
        ("$description", asset.Description), ("$now", Now()))));

    /// <param name="tagsJson">标签的 JSON 字符串数组。</param>
    public Task UpdateMediaAsync(long id, string name, string tagsJson, string description) => UseAsync(c => Execute(Command(c,
        "UPDATE media_assets SET name = $name, tags_json = $tags, description = $description WHERE id = $id",
        ("$id", id), ("$name", name), ("$tags", tagsJson), ("$description", description))));

    /// <summary>只删除记录，原文件保留。</summary>
    public Task DeleteMediaAsync(long id) => UseAsync(c => Execute(Command(c, "DELETE FROM media_assets WHERE id = $id", ("$id", id))));

    /// <summary>
    /// Tags are parsed from the same JSON text. The JSON literal null becomes an empty array, and
    /// malformed JSON throws JsonException.
    /// </summary>
    private static LocalMediaAsset ReadMedia(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Name = r.GetString(1),
        Path = r.GetString(2),
        Mime = r.GetString(3),
        TagsJson = r.GetString(4),
        Description = r.GetString(5),
        CreatedAt = r.GetString(6),
        Tags = JsonSerializer.Deserialize<string[]>(r.GetString(4)) ?? [],
    };

    /// <summary>
    /// Waits for the slot, so a call already running finishes first. Later calls find a null
    /// connection and throw ObjectDisposedException, and a second DisposeAsync call does nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_connection is not null) await _connection.DisposeAsync();
            _connection = null;
        }
        finally
        {
            _gate.Release();
        }
    }
}
