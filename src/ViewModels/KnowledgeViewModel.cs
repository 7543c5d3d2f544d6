/*
 * Manages the local knowledge library page on top of LocalLibraryService. It pages the document
 * list 50 rows at a time, runs searches capped at 20 hits, opens and closes a preview, deletes
 * documents and ties a watched folder to the shared import queue. LoadAllAsync is the refresh
 * point: it reloads the first page, the document and chunk counts, and the saved folder setting,
 * and both the base import loop and deletion call it afterwards. FolderMonitor hands the files it
 * finds to IngestFilesAsync, so watched files pass through the same filter, queue and status
 * messages as files the user picks.
 */
using System.Collections.ObjectModel;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

/// <summary>本地知识库管理页：文档列表、搜索、导入与监听目录。</summary>
public sealed class KnowledgeViewModel : LibraryViewModelBase<LocalKnowledgeHit>, IAsyncDisposable
{
    /// <summary>
    /// Key in the library's settings store for the watched folder path; ClearMonitoredFolderAsync
    /// writes an empty value, and LoadMonitoredFolderAsync resumes watching only for a non-empty
    /// path that still exists.
    /// </summary>
    public const string FolderSettingKey = "knowledge.folder";

    /// <summary>
    /// Comparison ignores case, so "REPORT.PDF" passes as well as "report.pdf"; each entry keeps
    /// the leading dot because Path.GetExtension returns it that way.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".csv", ".json", ".html", ".htm", ".docx", ".pdf"
    };

    private readonly LocalLibraryService _library;
    private readonly FolderMonitor _monitor;

    public ObservableCollection<LocalKnowledgeDocument> Documents { get; } = [];

    public KnowledgeViewModel(LocalLibraryService library)
    {
        _library = library;
        // The monitor gets the same extension filter and feeds into the shared queue; the returned
        // task is discarded so the callback doesn't wait, and IngestFilesAsync's _importing flag
        // folds overlapping batches into one run.
        _monitor = new FolderMonitor(IsSupported, paths => _ = IngestFilesAsync(paths));
        DeleteDocumentCommand = new AsyncRelayCommand<LocalKnowledgeDocument>(DeleteDocumentAsync);
        ClearMonitoredFolderCommand = new AsyncRelayCommand(ClearMonitoredFolderAsync);
    }

    public AsyncRelayCommand<LocalKnowledgeDocument> DeleteDocumentCommand { get; }

    public AsyncRelayCommand ClearMonitoredFolderCommand { get; }

    private LocalKnowledgeDocument? _previewDocument;
    public LocalKnowledgeDocument? PreviewDocument
    {
        get => _previewDocument;
        private set => SetProperty(ref _previewDocument, value);
    }

    private long _documentCount;
    public long DocumentCount
    {
        get => _documentCount;
        private set => SetProperty(ref _documentCount, value);
    }

    private long _chunkCount;
    public long ChunkCount
    {
        get => _chunkCount;
        private set => SetProperty(ref _chunkCount, value);
    }

    private string _monitoredFolder = "";
    public string MonitoredFolder
    {
        get => _monitoredFolder;
        private set => SetProperty(ref _monitoredFolder, value);
    }

    private bool _isScanning;
    public bool IsScanning
    {
        get => _isScanning;
        private set => SetProperty(ref _isScanning, value);
    }

    protected override string ImportDoneVerb => "导入";

    public override async Task LoadAllAsync()
    {
        // LoadDocumentsAsync reports its own errors, but a failure in CountsAsync or the settings
        // read propagates to whoever called LoadAllAsync.
        await LoadDocumentsAsync();
        var counts = await _library.CountsAsync();
        DocumentCount = counts.KnowledgeDocuments;
        ChunkCount = counts.KnowledgeChunks;
        // Resumes watching with scanExisting false; existing files are scanned only when a folder
        // is chosen in SelectMonitoredFolderAsync.
        await LoadMonitoredFolderAsync();
    }

    private async Task LoadDocumentsAsync()
    {
        try
        {
            // Always requests offset 0 and clears the list first, so rows added by LoadMoreAsync
            // are dropped on every reload.
            var page = await _library.ListKnowledgeDocumentsAsync(PageSize, 0);
            Documents.Clear();
            foreach (var d in page)
            {
                Documents.Add(d);
            }

            // A full page means more may follow: 120 documents load as 50, 50 and 20, and HasMore
            // turns false on the third. With exactly 50 it stays true until the next call returns
            // an empty page.
            HasMore = page.Count >= PageSize;
        }
        catch (Exception ex)
        {
            ShowStatus("加载文档列表失败：" + ex.Message, false);
        }
    }

    public override async Task LoadMoreAsync()
    {
        // Skips while a page is still loading, so two overlapping calls can't both request the
        // same offset.
        if (!HasMore || IsLoadingMore)
        {
            return;
        }

        IsLoadingMore = true;
        try
        {
            // The number of rows already shown is the offset: after two pages the request is 50
            // rows from offset 100.
            var page = await _library.ListKnowledgeDocumentsAsync(PageSize, Documents.Count);
            foreach (var d in page)
            {
                Documents.Add(d);
            }

            HasMore = page.Count >= PageSize;
        }
        catch (Exception ex)
        {
            ShowStatus("加载更多失败：" + ex.Message, false);
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    // ───── 文档预览 ─────

    public async Task OpenPreviewAsync(long documentId)
    {
        try
        {
            // Fetched again by id rather than taken from the list; a null result means the id is
            // gone, and the preview stays closed.
            PreviewDocument = await _library.GetKnowledgeDocumentAsync(documentId);
            if (PreviewDocument is null)
            {
                ShowStatus("文档不存在（可能已被删除）", false);
            }
        }
        catch (Exception ex)
        {
            ShowStatus("打开文档失败：" + ex.Message, false);
        }
    }

    public void ClosePreview()
    {
        PreviewDocument = null;
    }

    // ───── 搜索 ─────

    protected override async Task SearchAsync()
    {
        // Whitespace-only queries clear the results without calling the library, matching
        // IsSearchActive in the base class.
        var query = SearchQuery.Trim();
        if (query.Length == 0)
        {
            SearchResults.Clear();
            return;
        }

        try
        {
            // Hits are capped at 20 and not paged; the old results are cleared only after the call
            // succeeds, so on failure the previous hits remain.
            var hits = await _library.SearchKnowledgeAsync(query, 20);
            SearchResults.Clear();
            foreach (var h in hits)
            {
                SearchResults.Add(h);
            }
        }
        catch (Exception ex)
        {
            ShowStatus("搜索失败：" + ex.Message, false);
        }
    }

    protected override Task ClearSearchAsync()
    {
        SearchResults.Clear();
        SearchQuery = "";
        return Task.CompletedTask;
    }

    // ───── 导入 ─────

    protected override bool IsSupported(string path)
    {
        // Only the last extension counts, so "notes.md.bak" is rejected.
        return SupportedExtensions.Contains(Path.GetExtension(path));
    }

    protected override Task ImportOneAsync(string path)
    {
        // Exceptions from the service reach the base loop, which counts them as failures unless
        // they are SkipImportException.
        return _library.ImportKnowledgeFileAsync(path);
    }

    private async Task DeleteDocumentAsync(LocalKnowledgeDocument? document)
    {
        if (document is null)
        {
            return;
        }

        try
        {
            // Closes the preview first when it shows the document being deleted.
            if (PreviewDocument?.Id == document.Id)
            {
                PreviewDocument = null;
            }

            await _library.DeleteKnowledgeDocumentAsync(document.Id);
            // Reruns the current query so the deleted document drops out of the hits.
            if (IsSearchActive)
            {
                await SearchAsync();
            }

            ShowStatus($"已删除 {document.Title}", true);
        }
        catch (Exception ex)
        {
            ShowStatus("删除失败：" + ex.Message, false);
        }

        // Runs even after a failed delete, reloading the first page and the counts before raising
        // Changed.
        await LoadAllAsync();
        NotifyChanged();
    }

    // ───── 监听目录 ─────

    public async Task SelectMonitoredFolderAsync(string path)
    {
        // Checked before anything is saved, so a bad choice leaves the previous setting and
        // monitor untouched.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            ShowStatus("目录不存在或无法访问，请重新选择", false);
            return;
        }

        // Saved before watching starts, so the folder is restored by the next LoadAllAsync even if
        // StartAsync fails.
        await _library.SetSettingAsync(FolderSettingKey, path);
        MonitoredFolder = path;
        ShowStatus($"已开始监听：{path}（正在扫描已有文件）", true);
        await StartMonitorAsync(scanExisting: true);
    }

    private async Task LoadMonitoredFolderAsync()
    {
        var saved = await _library.GetSettingAsync(FolderSettingKey) ?? "";
        MonitoredFolder = saved;
        if (saved.Length > 0 && Directory.Exists(saved) && !_monitor.IsActive)
        {
            await StartMonitorAsync(scanExisting: false);
        }
    }

    private async Task StartMonitorAsync(bool scanExisting)
    {
        // IsScanning stays true for the whole StartAsync call, which with scanExisting includes
        // the initial scan; failures become status text instead of being thrown.
        IsScanning = true;
        try
        {
            await _monitor.StartAsync(MonitoredFolder, scanExisting);
        }
        catch (Exception ex)
        {
            ShowStatus("监听目录失败：" + ex.Message, false);
        }
        finally
        {
            IsScanning = false;
        }
    }

    private async Task ClearMonitoredFolderAsync()
    {
        // Stops the monitor, then blanks the saved path so the next LoadAllAsync doesn't start
        // watching again.
        await _monitor.StopAsync();
        await _library.SetSettingAsync(FolderSettingKey, "");
        MonitoredFolder = "";
        ShowStatus("已停止监听", true);
    }

    /// <summary>
    /// Only the monitor is disposed; the library service is passed in and is left to its owner.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _monitor.DisposeAsync();
    }
}
