/*
 * Provides the shared shell for library pages: paging flags, search commands, a status line and a
 * serialized import queue, while subclasses supply the file filter, per-file import, search and
 * loading. IngestFilesAsync is the entry point for files: it filters and enqueues paths, and only
 * a call that finds no import running starts the loop. That loop drains the queue in batches, so
 * files added mid-import join the same run. When the queue is empty it reloads through
 * LoadAllAsync, raises Changed and posts one summary built from the success, skip and failure
 * counts.
 */
using System.Collections.ObjectModel;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

/// <summary>导入进度。</summary>
public sealed class LibraryImportProgress(int total, int current, string currentName)
{
    public int Total { get; } = total;
    /// <summary>
    /// Current is 1-based: the third of five files gives Current 3 and Total 5.
    /// </summary>
    public int Current { get; } = current;
    public string CurrentName { get; } = currentName;
}

/// <summary>
/// <see cref="KnowledgeViewModel"/> 等资料页的公共外壳：分页、搜索、导入进度、状态提示，
/// 以及拖拽/选择文件后的入队逻辑。
/// </summary>
public abstract class LibraryViewModelBase<TRow> : ObservableObject
{
    /// <summary>
    /// Shared by subclasses for list queries and for the HasMore test.
    /// </summary>
    protected const int PageSize = 50;

    /// <summary>
    /// Paths waiting to import; filled by each IngestFilesAsync call and drained only by the call
    /// that set _importing.
    /// </summary>
    private readonly Queue<string> _pending = new();
    /// <summary>
    /// Set before the first await, so a second call arriving during an import only enqueues and
    /// returns.
    /// </summary>
    private bool _importing;
    private string _searchQuery = "";
    private bool _hasMore;
    private bool _isLoadingMore;
    private LibraryImportProgress? _importProgress;
    private string _statusMessage = "";
    private bool _hasStatusMessage;
    private bool _statusIsError;

    /// <summary>当前的搜索结果。</summary>
    public ObservableCollection<TRow> SearchResults { get; } = [];

    protected LibraryViewModelBase()
    {
        // Search can run only with a non-blank query; the SearchQuery setter raises
        // CanExecuteChanged so this is re-evaluated.
        SearchCommand = new AsyncRelayCommand(SearchAsync, () => IsSearchActive);
        ClearSearchCommand = new AsyncRelayCommand(ClearSearchAsync);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public AsyncRelayCommand SearchCommand { get; }
    public AsyncRelayCommand ClearSearchCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (SetProperty(ref _searchQuery, value))
            {
                // IsSearchActive is computed from the query, so its change is raised here by hand.
                OnPropertyChanged(nameof(IsSearchActive));
                SearchCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsSearchActive => !string.IsNullOrWhiteSpace(SearchQuery);

    public bool HasMore
    {
        get => _hasMore;
        protected set => SetProperty(ref _hasMore, value);
    }

    public bool IsLoadingMore
    {
        get => _isLoadingMore;
        protected set => SetProperty(ref _isLoadingMore, value);
    }

    public LibraryImportProgress? ImportProgress
    {
        get => _importProgress;
        private set => SetProperty(ref _importProgress, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool HasStatusMessage
    {
        get => _hasStatusMessage;
        private set => SetProperty(ref _hasStatusMessage, value);
    }

    public bool StatusIsError
    {
        get => _statusIsError;
        private set => SetProperty(ref _statusIsError, value);
    }

    protected abstract bool IsSupported(string path);
    protected abstract string ImportDoneVerb { get; }
    protected abstract Task ImportOneAsync(string path);
    protected abstract Task SearchAsync();
    protected abstract Task ClearSearchAsync();
    public abstract Task LoadAllAsync();
    public abstract Task LoadMoreAsync();

    /// <summary>判断一个路径是否可以导入，供调用方做一次预过滤。</summary>
    public bool AcceptsFile(string path) => IsSupported(path);

    /// <summary>入队（拖拽、文件选择器都会调到这里），按队列依次导入。</summary>
    public async Task IngestFilesAsync(IReadOnlyList<string> paths)
    {
        // Unsupported paths are dropped without a message as long as at least one path is
        // supported; the error status appears only when none are.
        var supported = paths.Where(IsSupported).ToArray();
        if (supported.Length == 0)
        {
            ShowStatus("不支持的文件格式", false);
            return;
        }

        foreach (var p in supported)
        {
            _pending.Enqueue(p);
        }

        if (_importing)
        {
            return;
        }

        _importing = true;
        int ok = 0, fail = 0, skipped = 0;
        string? firstError = null;
        try
        {
            while (_pending.Count > 0)
            {
                // Snapshots and clears the queue, so paths added during this batch wait for the
                // next pass. Progress restarts per batch: with 3 files and 2 more queued mid-run
                // it shows 1/3 to 3/3, then 1/2 to 2/2.
                var batch = _pending.ToArray();
                _pending.Clear();
                for (int i = 0; i < batch.Length; i++)
                {
                    ImportProgress = new LibraryImportProgress(batch.Length, i + 1, Path.GetFileName(batch[i]));
                    try
                    {
                        await ImportOneAsync(batch[i]);
                        ok++;
                    }
                    catch (SkipImportException)
                    {
                        // 文件已存在 — 静默跳过
                        skipped++;
                    }
                    catch (Exception ex)
                    {
                        fail++;
                        // Only the first failure's message goes into the summary; later failures
                        // are just counted.
                        firstError ??= Path.GetFileName(batch[i]) + "：" + ex.Message;
                    }
                }
            }
        }
        finally
        {
            // Cleared in finally so the flag resets even if the loop throws; otherwise every later
            // call would only enqueue.
            _importing = false;
            ImportProgress = null;
            await LoadAllAsync();
            Changed?.Invoke();
        }

        // Counts cover all batches of the run: 4 ok, 1 skipped, 0 failed reports both numbers,
        // while a run of only skips posts no status.
        if (fail > 0)
        {
            ShowStatus($"{ImportDoneVerb}完成：成功 {ok}，失败 {fail}（{firstError}）", false);
        }
        else if (ok > 0)
        {
            ShowStatus(skipped > 0
                ? $"{ImportDoneVerb}完成：成功 {ok}，跳过 {skipped} 个已存在的文件"
                : $"{ImportDoneVerb}完成：成功 {ok}", true);
        }
    }

    /// <summary>
    /// Thrown by ImportOneAsync to count a file as skipped rather than failed; its message is never
    /// shown.
    /// </summary>
    protected sealed class SkipImportException(string message) : Exception(message);

    protected virtual async Task RefreshAsync()
    {
        await LoadAllAsync();
        ShowStatus("已刷新", true);
    }

    /// <summary>
    /// The message stays until the next call; nothing here clears HasStatusMessage.
    /// </summary>
    protected void ShowStatus(string message, bool isSuccess)
    {
        StatusMessage = message;
        HasStatusMessage = true;
        StatusIsError = !isSuccess;
    }

    // ───── 供外壳感知数据变化 ─────

    /// <summary>事件：本页有数据变化（导入/删除）。</summary>
    public event Action? Changed;

    /// <summary>
    /// Lets subclasses raise Changed after changes made outside the import loop, such as a
    /// deletion.
    /// </summary>
    protected void NotifyChanged() => Changed?.Invoke();
}
