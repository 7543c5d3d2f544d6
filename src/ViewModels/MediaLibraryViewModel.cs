/*
 * Holds a paged list of local media assets and a persisted folder to watch for new files.
 * LoadAllAsync reloads the first page and total count, then reads the folder setting and starts
 * the monitor if the folder exists and the monitor is idle. Files arrive through the base class
 * import path, either dropped or handed over by FolderMonitor, and ImportOneAsync stores each one
 * by its full path. Edits and deletes go through LocalLibraryService, then reload everything and
 * call NotifyChanged.
 */
using System.Collections.ObjectModel;
using System.IO;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

/// <summary>素材库。素材按本地文件路径引用，可监听文件夹自动导入。</summary>
public sealed class MediaLibraryViewModel : LibraryViewModelBase<LocalMediaAsset>, IAsyncDisposable
{
    /// <summary>
    /// Settings key for the watched folder path; an empty stored value means no folder is watched.
    /// </summary>
    public const string FolderSettingKey = "media.folder";

    private readonly LocalLibraryService _library;
    private readonly FolderMonitor _monitor;
    private long _mediaCount;
    private bool _isScanning;
    private string _monitoredFolder = "";

    public MediaLibraryViewModel(LocalLibraryService library)
    {
        _library = library;
        // The monitor uses the same file filter as drag import and passes each batch of detected
        // paths to IngestFilesAsync.
        _monitor = new FolderMonitor(IsSupported, paths => IngestFilesAsync(paths));
        DeleteMediaCommand = new AsyncRelayCommand<LocalMediaAsset>(DeleteMediaAsync);
        ClearMonitoredFolderCommand = new AsyncRelayCommand(ClearMonitoredFolderAsync);
    }

    public ObservableCollection<LocalMediaAsset> MediaDocuments { get; } = [];

    public AsyncRelayCommand<LocalMediaAsset> DeleteMediaCommand { get; }
    public AsyncRelayCommand ClearMonitoredFolderCommand { get; }

    public long MediaCount { get => _mediaCount; private set => SetProperty(ref _mediaCount, value); }
    /// <summary>已监听的文件夹；空字符串表示尚未监听。</summary>
    public string MonitoredFolder { get => _monitoredFolder; private set => SetProperty(ref _monitoredFolder, value); }
    public bool IsScanning { get => _isScanning; private set => SetProperty(ref _isScanning, value); }

    protected override string ImportDoneVerb => "导入";

    public override async Task LoadAllAsync()
    {
        await LoadMediaAsync();
        await LoadMonitoredFolderAsync();
    }

    private async Task LoadMediaAsync()
    {
        try
        {
            // Always reads from offset 0, so the list is replaced rather than appended to.
            var page = await _library.ListMediaAsync(PageSize, 0);
            MediaDocuments.Clear();
            foreach (var m in page) MediaDocuments.Add(m);
            var counts = await _library.CountsAsync();
            MediaCount = counts.MediaAssets;
            // A page filled exactly to PageSize sets HasMore even when nothing follows: with
            // PageSize 50 and 50 assets, HasMore is true, and the next LoadMoreAsync returns an
            // empty page and sets it to false.
            HasMore = page.Count >= PageSize;
        }
        catch (Exception ex)
        {
            ShowStatus("加载素材列表失败：" + ex.Message, false);
        }
    }

    public override async Task LoadMoreAsync()
    {
        // Skips the call when a load is already running or the last page came back short, so
        // overlapping loads cannot append the same rows twice.
        if (!HasMore || IsLoadingMore) return;
        IsLoadingMore = true;
        try
        {
            // The offset is the number of rows already shown, so assets added or deleted elsewhere
            // between calls shift which rows come back.
            var page = await _library.ListMediaAsync(PageSize, MediaDocuments.Count);
            foreach (var m in page) MediaDocuments.Add(m);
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

    protected override async Task SearchAsync()
    {
        var query = SearchQuery.Trim();
        if (query.Length == 0) { SearchResults.Clear(); return; }
        try
        {
            // Search returns at most 20 results and has no paging.
            var results = await _library.SearchMediaAsync(query, 20);
            SearchResults.Clear();
            foreach (var r in results) SearchResults.Add(r);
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

    // ---- 拖拽/监听导入 ----

    protected override bool IsSupported(string path) => LocalMediaFiles.IsSupported(path);

    protected override async Task ImportOneAsync(string path)
    {
        // Uses the absolute path for both the duplicate check and the stored Path, so relative and
        // absolute forms of one file match.
        var full = Path.GetFullPath(path);
        if (await _library.MediaPathExistsAsync(full))
            throw new SkipImportException("该文件已在素材库中");
        await _library.AddMediaAsync(new LocalMediaAsset
        {
            Name = Path.GetFileName(full),
            Path = full,
            Mime = LocalMediaFiles.MimeOf(full),
            TagsJson = "[]",
            Description = ""
        });
    }

    // ---- 编辑与删除 ----

    /// <summary>保存素材名称、标签与描述；成功返回 null，否则返回错误描述。</summary>
    public async Task<string?> SaveAssetAsync(LocalMediaAsset asset, string name, string tagsText, string description)
    {
        var finalName = name.Trim();
        if (finalName.Length == 0) return "请填写素材名称";
        // Splits on ASCII and full-width commas and semicolons, trims, drops empty entries and
        // removes case-insensitive duplicates, keeping the first spelling: "a, B；b,," gives
        // ["a","B"], which is stored as a JSON array.
        var tags = tagsText.Split([',', '，', ';', '；'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        try
        {
            await _library.UpdateMediaAsync(asset.Id, finalName, System.Text.Json.JsonSerializer.Serialize(tags), description.Trim());
        }
        catch (Exception ex)
        {
            return "保存失败：" + ex.Message;
        }
        // The reload only runs after a successful update; a failure returns the message without
        // touching the list.
        await LoadAllAsync();
        NotifyChanged();
        return null;
    }

    private async Task DeleteMediaAsync(LocalMediaAsset? asset)
    {
        if (asset is null) return;
        try
        {
            await _library.DeleteMediaAsync(asset.Id);
            // The search results are refreshed only while a search is shown, so the deleted asset
            // disappears there too.
            if (IsSearchActive) await SearchAsync();
            ShowStatus("已删除 " + asset.Name, true);
        }
        catch (Exception ex)
        {
            ShowStatus("删除失败：" + ex.Message, false);
        }
        // The reload runs even after a failed delete, so the list always reflects the store.
        await LoadAllAsync();
        NotifyChanged();
    }

    // ---- 监听文件夹 ----

    public async Task SelectMonitoredFolderAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            ShowStatus("目录不存在或无法访问，请重新选择", false);
            return;
        }
        // The setting is saved before the monitor starts, so if starting fails the folder is still
        // stored and the next LoadAllAsync tries again.
        await _library.SetSettingAsync(FolderSettingKey, path);
        MonitoredFolder = path;
        ShowStatus("已开始监听：" + path + "（正在扫描已有文件）", true);
        await StartMonitorAsync(scanExisting: true);
    }

    private async Task LoadMonitoredFolderAsync()
    {
        var folder = await _library.GetSettingAsync(FolderSettingKey) ?? "";
        MonitoredFolder = folder;
        // An active monitor is left running so repeated reloads do not restart it; on reload only
        // new files are picked up, because just a fresh selection scans existing files.
        if (folder.Length > 0 && Directory.Exists(folder) && !_monitor.IsActive)
            await StartMonitorAsync(scanExisting: false);
    }

    private async Task StartMonitorAsync(bool scanExisting)
    {
        // IsScanning stays true for the whole start, including the initial scan when one is
        // requested.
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
        // The monitor is stopped before the setting is cleared, so no further files are ingested
        // once the folder is forgotten.
        await _monitor.StopAsync();
        await _library.SetSettingAsync(FolderSettingKey, "");
        MonitoredFolder = "";
        ShowStatus("已停止监听", true);
    }

    public async ValueTask DisposeAsync() => await _monitor.DisposeAsync();
}
