/*
 * Runs the outbound batch-call page. Numbers come in from pasted text, a text file, a single entry
 * box or the contact picker and are appended to one raw list. Each change to that list rebuilds a
 * preview that marks every entry as valid, duplicate or invalid and caps valid entries at 500.
 * Submitting sends the normalized valid numbers, with the selected script version, as one batch.
 * Each batch the server accepts becomes the current batch and goes to the front of a recent list;
 * its jobs are tallied by status and the tallies are copied back onto the recent entry. A
 * DispatcherTimer started by ActivateAsync and stopped by Deactivate or Reset silently re-polls
 * the current batch and device status.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;
using Calnolin.Client.Models;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

/// <summary>
/// 控制外呼页批量外呼的数据编排：话术加载、号码导入、批量提交与队列进度。
/// 队列进度只在能力页处于活动态时才高频轮询；队列展示不或缺。
/// </summary>
public sealed class OutboundCallViewModel : ObservableObject
{
    /// <summary>队列进度自动刷新间隔（当前能力 5 秒轮询）。</summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(5);

    /// <summary>离线设备排队提示文案。</summary>
    public const string QueueHintText = "设备离线，任务排队等待，上线后自动外呼";

    /// <summary>超出单批上限时的提示文案。</summary>
    public const string OverLimitHintText = "单批最多 500 个号码，超出部分已标记为非法，请移除后再提交";

    /// <summary>号码格式不合法时的提示文案。</summary>
    private const string InvalidPhoneReason = "号码格式不正确，支持手机号或 + 开头的国际号码";

    /// <summary>联系人搜索每批条数。</summary>
    private const int ContactPageSize = 20;

    /// <summary>最近批次最多保留条数（本会话内 ring buffer 大小）。</summary>
    private const int MaxRecentBatches = 10;

    /// <summary>文本框号码文本的原始解析项；重复与非法都保留在列表里供审视，可按条删除。</summary>
    private readonly List<string> _rawEntries = new();

    private readonly ICallJobApi _callJobs;
    private readonly IContactApi _contacts;
    private readonly IDeviceApi _devices;
    private readonly IScriptApi _scripts;
    /// <summary>
    /// Read afresh on every CanExecute check and before each refresh or poll, so sign-in state is
    /// never cached here.
    /// </summary>
    private readonly Func<bool> _signedIn;
    /// <summary>
    /// Its Tick handler runs PollPendingAsync; only ActivateAsync starts it, and Deactivate stops
    /// it.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Activation generation: ActivateAsync records the value it set and starts the timer only if
    /// no Deactivate or later ActivateAsync has bumped it during its refresh.
    /// </summary>
    private int _activation;
    private int _cancelledCount;
    private int _completedCount;
    /// <summary>
    /// Last contact page loaded; 0 means none, and a load-more asks for this value plus one.
    /// </summary>
    private int _contactPage;
    private int _contactTotal;
    private int _dialingCount;
    private int _duplicateCount;
    private int _failedCount;
    private int _activeCount;
    private string _batchError = string.Empty;
    private string? _currentBatchId;
    private string _contactSearchQuery = string.Empty;
    private string _contactPickedText = string.Empty;
    private string _contactsError = string.Empty;
    private string _devicesError = string.Empty;
    private string _importFileError = string.Empty;
    private string _importFileText = string.Empty;
    private string _importText = string.Empty;
    private int _invalidCount;
    private bool _isContactPickerOpen;
    private bool _isLoadingBatch;
    private bool _isLoadingContacts;
    private bool _isLoadingScripts;
    private bool _isSubmitting;
    /// <summary>
    /// Starts true, so the queue hint shows until a device list reports an online line.
    /// </summary>
    private bool _noOnlineDevice = true;
    private bool _hasMoreContacts;
    private bool _overLimit;
    /// <summary>
    /// 0/1 flag swapped with Interlocked so a poll tick is skipped while an earlier poll is still
    /// awaiting.
    /// </summary>
    private int _polling;
    private int _queuedCount;
    private ScriptOption? _selectedScript;
    private string _singlePhone = string.Empty;
    private string _singlePhoneError = string.Empty;
    private string _submitError = string.Empty;
    private string _submitSummaryText = string.Empty;
    private string _scriptsError = string.Empty;
    private int _validCount;

    /// <summary>
    /// When pollInterval is null the timer uses DefaultPollInterval (5 seconds).
    /// </summary>
    public OutboundCallViewModel(
        ICallJobApi callJobs,
        IScriptApi scripts,
        IContactApi contacts,
        IDeviceApi devices,
        Func<bool> signedIn,
        TimeSpan? pollInterval = null)
    {
        _callJobs = callJobs;
        _scripts = scripts;
        _contacts = contacts;
        _devices = devices;
        _signedIn = signedIn;

        _timer = new DispatcherTimer { Interval = pollInterval ?? DefaultPollInterval };
        // The returned task is discarded; RefreshBatchAsync and RefreshDevicesAsync catch their
        // own exceptions, and PollPendingAsync drops overlapping ticks.
        _timer.Tick += (_, _) => _ = PollPendingAsync();

        // Needs at least one valid preview entry; the ValidCount and IsSubmitting setters re-raise
        // CanExecuteChanged so the button follows both.
        SubmitBatchCommand = new AsyncRelayCommand(
            SubmitBatchAsync,
            () => _signedIn() && !IsSubmitting && ValidCount > 0);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => _signedIn() && !IsSubmitting);

        SelectBatchCommand = new AsyncRelayCommand<RecentBatchItem>(
            SelectBatchAsync,
            item => item is not null && !IsSubmitting);

        OpenContactPickerCommand = new AsyncRelayCommand(
            OpenContactPickerAsync,
            () => _signedIn() && !IsSubmitting);
        // Always enabled, so the picker can be closed even while contacts are loading.
        CloseContactPickerCommand = new AsyncRelayCommand(() =>
        {
            IsContactPickerOpen = false;
            return Task.CompletedTask;
        });
        // Always restarts at page 1 with the current ContactSearchQuery; disabled while a load
        // runs, and the IsLoadingContacts setter re-raises this.
        SearchContactsCommand = new AsyncRelayCommand(
            () => LoadContactsAsync(reset: true),
            () => !IsLoadingContacts);
        // Only enabled while HasMoreContacts holds, which LoadContactsAsync sets after each page.
        LoadMoreContactsCommand = new AsyncRelayCommand(
            () => LoadContactsAsync(reset: false),
            () => !IsLoadingContacts && HasMoreContacts);
        PickContactCommand = new AsyncRelayCommand<ContactOption>(contact =>
        {
            if (contact is not null)
            {
                PickContact(contact);
            }

            return Task.CompletedTask;
        }, contact => contact is not null);

        // Whitespace-only text keeps the command disabled; the ImportText setter re-raises
        // CanExecuteChanged on each edit.
        ParseImportCommand = new AsyncRelayCommand(() =>
        {
            ParseImport();
            return Task.CompletedTask;
        }, () => !IsSubmitting && ImportText.Trim().Length > 0);

        // The command reads no file itself; it only raises ImportFileRequested, and the reading is
        // done by ImportFileAsync, which takes the path.
        ImportFileCommand = new AsyncRelayCommand(() =>
        {
            ImportFileRequested?.Invoke();
            return Task.CompletedTask;
        }, () => _signedIn() && !IsSubmitting);
        // Enabled only once the box holds a valid number; the SinglePhone setter re-raises this on
        // each edit.
        AddSingleCommand = new AsyncRelayCommand(() =>
        {
            AddSingle();
            return Task.CompletedTask;
        }, () => !IsSubmitting && CallJobApiClient.IsValidPhone(SinglePhone));
        RemoveEntryCommand = new AsyncRelayCommand<PhoneImportItem>(item =>
        {
            if (item is not null)
            {
                RemoveEntry(item);
            }

            return Task.CompletedTask;
        }, item => item is not null && !IsSubmitting);
        // HasImportEntries changes only in RecomputeEntries, which re-raises this command.
        ClearEntriesCommand = new AsyncRelayCommand(() =>
        {
            ClearEntries();
            return Task.CompletedTask;
        }, () => !IsSubmitting && HasImportEntries);
    }

    public AsyncRelayCommand SubmitBatchCommand { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand<RecentBatchItem> SelectBatchCommand { get; }

    public ObservableCollection<ScriptOption> Scripts { get; } = new();

    /// <summary>当前查看批次的任务。</summary>
    public ObservableCollection<CallJobItem> BatchJobs { get; } = new();

    /// <summary>本会话内发起过的批次记录（最新在前），用于回看任一批次进度。</summary>
    public ObservableCollection<RecentBatchItem> RecentBatches { get; } = new();

    /// <summary>服务端未受理的号码及原因。</summary>
    public ObservableCollection<BatchRejectedItem> ServerInvalidItems { get; } = new();

    public AsyncRelayCommand OpenContactPickerCommand { get; }

    public AsyncRelayCommand CloseContactPickerCommand { get; }

    public AsyncRelayCommand SearchContactsCommand { get; }

    public AsyncRelayCommand LoadMoreContactsCommand { get; }

    public AsyncRelayCommand<ContactOption> PickContactCommand { get; }

    public ObservableCollection<ContactOption> Contacts { get; } = new();

    /// <summary>已选剧本版本；留空则任务使用默认话术。</summary>
    public ScriptOption? SelectedScript
    {
        get => _selectedScript;
        set => SetProperty(ref _selectedScript, value);
    }

    /// <summary>
    /// Loading state and error both feed ShowScriptEmpty, so each setter re-announces it; the final
    /// IsLoadingScripts = false in RefreshScriptsAsync also covers changes to the Scripts
    /// collection.
    /// </summary>
    public bool IsLoadingScripts
    {
        get => _isLoadingScripts;
        private set
        {
            if (SetProperty(ref _isLoadingScripts, value))
            {
                OnPropertyChanged(nameof(ShowScriptEmpty));
            }
        }
    }

    public string ScriptsError
    {
        get => _scriptsError;
        private set
        {
            if (SetProperty(ref _scriptsError, value))
            {
                OnPropertyChanged(nameof(ShowScriptEmpty));
            }
        }
    }

    /// <summary>没有已发布话术版本时给出「去话术管理发布」入口占位。</summary>
    public bool ShowScriptEmpty => !IsLoadingScripts && ScriptsError.Length == 0 && Scripts.Count == 0;

    /// <summary>当前 org 无在线设备：任务仅排队。</summary>
    public bool NoOnlineDevice
    {
        // A change also re-announces QueueHint, which is derived from this flag.
        get => _noOnlineDevice;
        private set
        {
            if (SetProperty(ref _noOnlineDevice, value))
            {
                OnPropertyChanged(nameof(QueueHint));
            }
        }
    }

    /// <summary>离线排队提示文案，由 NoOnlineDevice 派生。</summary>
    public string QueueHint => NoOnlineDevice ? QueueHintText : string.Empty;

    public string DevicesError
    {
        get => _devicesError;
        private set => SetProperty(ref _devicesError, value);
    }

    /// <summary>
    /// Re-raises CanExecuteChanged on every command whose condition reads IsSubmitting, which is
    /// nine commands, so all of them lock and unlock together around a submit.
    /// </summary>
    public bool IsSubmitting
    {
        get => _isSubmitting;
        private set
        {
            if (SetProperty(ref _isSubmitting, value))
            {
                OnPropertyChanged(nameof(SubmitButtonText));
                SubmitBatchCommand.RaiseCanExecuteChanged();
                RefreshCommand.RaiseCanExecuteChanged();
                SelectBatchCommand.RaiseCanExecuteChanged();
                OpenContactPickerCommand.RaiseCanExecuteChanged();
                ParseImportCommand.RaiseCanExecuteChanged();
                ImportFileCommand.RaiseCanExecuteChanged();
                AddSingleCommand.RaiseCanExecuteChanged();
                RemoveEntryCommand.RaiseCanExecuteChanged();
                ClearEntriesCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>提交按钮文案。</summary>
    public string SubmitButtonText => IsSubmitting ? "正在提交…" : "发起批量外呼";

    public string SubmitError
    {
        get => _submitError;
        private set => SetProperty(ref _submitError, value);
    }

    /// <summary>提交成功后的受理摘要（受理/去重/非法计数）；错误时保持为空。</summary>
    public string SubmitSummaryText
    {
        get => _submitSummaryText;
        private set
        {
            if (SetProperty(ref _submitSummaryText, value))
            {
                OnPropertyChanged(nameof(ShowSubmitSummary));
            }
        }
    }

    /// <summary>
    /// True only after a successful submit; Reset clears the text, and SubmitBatchAsync overwrites
    /// it on the next success.
    /// </summary>
    public bool ShowSubmitSummary => SubmitSummaryText.Length > 0;

    /// <summary>
    /// Computed from the collection, so code that changes ServerInvalidItems raises this change by
    /// hand (SubmitBatchAsync, Reset).
    /// </summary>
    public bool HasServerInvalid => ServerInvalidItems.Count > 0;

    /// <summary>当前查看的批次 id；未提交过任务时为空。</summary>
    public string? CurrentBatchId
    {
        // Setting a new id also makes any RefreshBatchAsync still in flight for the old id discard
        // its answer.
        get => _currentBatchId;
        private set
        {
            if (SetProperty(ref _currentBatchId, value))
            {
                OnPropertyChanged(nameof(HasCurrentBatch));
            }
        }
    }

    /// <summary>
    /// HasCurrentBatch is re-announced by the CurrentBatchId setter.
    /// </summary>
    public bool HasCurrentBatch => CurrentBatchId is not null;

    public bool IsLoadingBatch
    {
        get => _isLoadingBatch;
        private set
        {
            if (SetProperty(ref _isLoadingBatch, value))
            {
                OnPropertyChanged(nameof(ShowBatchEmpty));
            }
        }
    }

    public string BatchError
    {
        get => _batchError;
        private set
        {
            if (SetProperty(ref _batchError, value))
            {
                OnPropertyChanged(nameof(ShowBatchEmpty));
            }
        }
    }

    /// <summary>
    /// Raised by RecomputeBatchStats, which every code path that rebuilds BatchJobs calls.
    /// </summary>
    public bool HasBatchJobs => BatchJobs.Count > 0;

    /// <summary>当前批次无任务（批次刚创建或查询未返回）时显示的空态。</summary>
    public bool ShowBatchEmpty =>
        HasCurrentBatch && !IsLoadingBatch && BatchError.Length == 0 && BatchJobs.Count == 0;

    /// <summary>
    /// Re-raised by hand after RecentBatches changes, because the collection does not notify this
    /// property.
    /// </summary>
    public bool ShowRecentBatchesEmpty => RecentBatches.Count == 0;

    public int QueuedCount
    {
        get => _queuedCount;
        private set => SetProperty(ref _queuedCount, value);
    }

    public int DialingCount
    {
        get => _dialingCount;
        private set => SetProperty(ref _dialingCount, value);
    }

    public int ActiveCount
    {
        get => _activeCount;
        private set => SetProperty(ref _activeCount, value);
    }

    public int CompletedCount
    {
        get => _completedCount;
        private set => SetProperty(ref _completedCount, value);
    }

    public int FailedCount
    {
        get => _failedCount;
        private set => SetProperty(ref _failedCount, value);
    }

    public int CancelledCount
    {
        get => _cancelledCount;
        private set => SetProperty(ref _cancelledCount, value);
    }

    /// <summary>
    /// Counts jobs of every status, including any status outside the six tallied below.
    /// </summary>
    public int TotalCount => BatchJobs.Count;

    /// <summary>
    /// Cancelled jobs are left out here, while RecomputeBatchStats counts them in the recent
    /// entry's DoneCount. Example: 10 jobs with 4 completed, 1 failed and 2 cancelled give 5 here
    /// and a DoneCount of 7.
    /// </summary>
    public int FinishedCount => CompletedCount + FailedCount;

    /// <summary>
    /// Returns 0 when there are no jobs. With the example above it gives 5 × 100 / 10 = 50, and
    /// ProgressText reads "5 / 10".
    /// </summary>
    public double ProgressPercent => TotalCount <= 0 ? 0 : (FinishedCount * 100.0 / TotalCount);

    public string ProgressText => $"{FinishedCount} / {TotalCount}";

    public bool IsContactPickerOpen
    {
        get => _isContactPickerOpen;
        private set
        {
            if (SetProperty(ref _isContactPickerOpen, value))
            {
                OnPropertyChanged(nameof(ShowContactsEmpty));
            }
        }
    }

    /// <summary>
    /// Setting the query starts no search; it is read when SearchContactsCommand or
    /// LoadMoreContactsCommand runs.
    /// </summary>
    public string ContactSearchQuery
    {
        get => _contactSearchQuery;
        set => SetProperty(ref _contactSearchQuery, value);
    }

    /// <summary>
    /// Also toggles the search and load-more commands, whose conditions depend on this flag.
    /// </summary>
    public bool IsLoadingContacts
    {
        get => _isLoadingContacts;
        private set
        {
            if (SetProperty(ref _isLoadingContacts, value))
            {
                OnPropertyChanged(nameof(ShowContactsEmpty));
                SearchContactsCommand.RaiseCanExecuteChanged();
                LoadMoreContactsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ContactsError
    {
        get => _contactsError;
        private set
        {
            if (SetProperty(ref _contactsError, value))
            {
                OnPropertyChanged(nameof(ShowContactsEmpty));
            }
        }
    }

    public bool HasMoreContacts
    {
        get => _hasMoreContacts;
        private set
        {
            if (SetProperty(ref _hasMoreContacts, value))
            {
                LoadMoreContactsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Contacts changes do not raise this themselves; the IsLoadingContacts and ContactsError
    /// setters do.
    /// </summary>
    public bool ShowContactsEmpty => !IsLoadingContacts && ContactsError.Length == 0 && Contacts.Count == 0;

    public string ContactPickedText
    {
        get => _contactPickedText;
        private set => SetProperty(ref _contactPickedText, value);
    }

    /// <summary>完整刷新：设备状态、话术与当前批次。切换 / 进入外呼页时调用。</summary>
    public async Task RefreshAsync()
    {
        // The steps run in order, and each one catches its own errors, so a failed device query
        // does not stop scripts or the batch from loading. Scripts load before the batch so that
        // Wrap can find labels for versions that were just published.
        if (!_signedIn())
        {
            return;
        }

        await RefreshDevicesAsync();
        await RefreshScriptsAsync();
        await RefreshBatchAsync();
    }

    /// <summary>刷新设备在线状态：无在线设备时给出排队提示。</summary>
    public async Task RefreshDevicesAsync()
    {
        // On failure NoOnlineDevice keeps its previous value and only DevicesError changes.
        try
        {
            var devices = await _devices.ListAsync();
            // An empty device list also counts as no online device.
            NoOnlineDevice = !devices.Any(line => line.Online);
            DevicesError = string.Empty;
        }
        catch (Exception ex)
        {
            DevicesError = ex.Message;
        }
    }

    /// <summary>加载话术下拉项：复用话术库。</summary>
    public async Task RefreshScriptsAsync()
    {
        // Fetches only the first page of up to 50 active scripts, then one sequential version
        // request per script. It keeps published versions only, newest version first within each
        // script.
        IsLoadingScripts = true;
        try
        {
            var page = await _scripts.ListAsync(1, 50, "active");
            var options = new List<ScriptOption>();
            foreach (var script in page.Items)
            {
                var versions = await _scripts.ListVersionsAsync(script.Id);
                options.AddRange(versions
                    .Where(version => version.Status == "published")
                    .OrderByDescending(version => version.Version)
                    .Select(version => new ScriptOption(script.Id, version.Id, script.Name, version.Version)));
            }

            // The options are built fully before Scripts is cleared, so if any request throws, the
            // old list and selection stay as they were. The previous selection is kept by version
            // id; otherwise the first option is chosen, or null (default script) when none exist.
            var selectedId = SelectedScript?.VersionId;
            Scripts.Clear();
            foreach (var option in options)
            {
                Scripts.Add(option);
            }

            SelectedScript = Scripts.FirstOrDefault(option => option.VersionId == selectedId) ?? Scripts.FirstOrDefault();
            ScriptsError = string.Empty;
        }
        catch (Exception ex)
        {
            ScriptsError = ex.Message;
        }
        finally
        {
            IsLoadingScripts = false;
        }
    }

    /// <summary>刷新当前批次的任务与进度；轮询时静默（不显示 loading）。</summary>
    public async Task RefreshBatchAsync(bool showLoading = true)
    {
        // The id is captured so an answer that arrives after the current batch changed can be
        // recognised and dropped.
        var batchId = CurrentBatchId;
        if (batchId is null)
        {
            // With no batch, the job list and all tallies go back to zero.
            BatchJobs.Clear();
            RecomputeBatchStats();
            return;
        }

        // Polling passes false so the view does not flash a loading state every tick.
        if (showLoading)
        {
            IsLoadingBatch = true;
        }

        try
        {
            var jobs = await _callJobs.ListAsync(batchId: batchId);
            // Another batch selected or submitted, or a sign-out, while this was in flight: the
            // answer is for a batch no longer shown.
            if (batchId != CurrentBatchId) return;
            BatchJobs.Clear();
            foreach (var job in jobs)
            {
                BatchJobs.Add(Wrap(job));
            }

            RecomputeBatchStats();
            BatchError = string.Empty;
        }
        catch (Exception ex)
        {
            // Errors for a batch that is no longer shown are dropped as well.
            if (batchId == CurrentBatchId) BatchError = ex.Message;
        }
        finally
        {
            // This also runs on the early stale return, so the loading flag cannot stay set.
            IsLoadingBatch = false;
        }
    }

    private async Task SubmitBatchAsync()
    {
        // RecomputeEntries has already deduplicated and capped the valid entries, so this sends at
        // most 500 distinct normalized numbers.
        var phones = PreviewEntries
            .Where(item => item.IsValid)
            .Select(item => item.Normalized)
            .ToList();
        if (phones.Count == 0)
        {
            return;
        }

        SubmitError = string.Empty;
        IsSubmitting = true;
        try
        {
            var result = await _callJobs.CreateBatchAsync(new CallJobBatchSubmit(
                phones,
                SelectedScript?.VersionId,
                null));

            // Example: result Accepted 48, Duplicates 2 and 1 invalid entry is shown as "已受理 48 个
            // · 服务端去重 2 个 · 非法 1 个".
            SubmitSummaryText = $"已受理 {result.Accepted} 个 · 服务端去重 {result.Duplicates} 个 · 非法 {result.Invalid.Count} 个";
            ServerInvalidItems.Clear();
            foreach (var rejected in result.Invalid)
            {
                ServerInvalidItems.Add(new BatchRejectedItem(rejected.PhoneNumber, rejected.Reason));
            }

            OnPropertyChanged(nameof(HasServerInvalid));

            // A response that accepts nothing, or carries no batch id, leaves the current batch
            // view and the recent list as they were. New batches go in at the front; an eleventh
            // pushes the oldest one out.
            if (result.Accepted > 0 && result.BatchId.Length > 0)
            {
                RecentBatches.Insert(0, new RecentBatchItem(result.BatchId, DateTimeOffset.Now, result.Accepted));
                while (RecentBatches.Count > MaxRecentBatches)
                {
                    RecentBatches.RemoveAt(RecentBatches.Count - 1);
                }

                OnPropertyChanged(nameof(ShowRecentBatchesEmpty));

                CurrentBatchId = result.BatchId;
                BatchError = string.Empty;
                // The jobs come from the submit response itself, so no further fetch is needed
                // before the tallies are shown.
                BatchJobs.Clear();
                foreach (var job in result.Jobs)
                {
                    BatchJobs.Add(Wrap(job));
                }

                RecomputeBatchStats();
            }

            // Runs only after a successful call; on an exception the entries stay in place so the
            // same list can be resubmitted.
            ClearImport();
        }
        catch (CallJobApiException ex)
        {
            // Messages from CallJobApiException are shown as they are; any other exception gets a
            // generic prefix below.
            SubmitError = ex.Message;
        }
        catch (Exception ex)
        {
            SubmitError = "提交批量外呼失败：" + ex.Message;
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// The id is switched before awaiting, so a slower refresh for the previously viewed batch is
    /// discarded when it returns.
    /// </summary>
    private async Task SelectBatchAsync(RecentBatchItem? item)
    {
        if (item is null)
        {
            return;
        }

        CurrentBatchId = item.BatchId;
        BatchError = string.Empty;
        await RefreshBatchAsync();
    }

    /// <summary>
    /// Tallies jobs by their exact StatusKey. The matching recent entry is updated in place with
    /// its job count and with a done count that includes cancelled jobs.
    /// </summary>
    private void RecomputeBatchStats()
    {
        QueuedCount = BatchJobs.Count(item => item.StatusKey == "queued");
        DialingCount = BatchJobs.Count(item => item.StatusKey == "dialing");
        ActiveCount = BatchJobs.Count(item => item.StatusKey == "active");
        CompletedCount = BatchJobs.Count(item => item.StatusKey == "completed");
        FailedCount = BatchJobs.Count(item => item.StatusKey == "failed");
        CancelledCount = BatchJobs.Count(item => item.StatusKey == "cancelled");
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(FinishedCount));
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(HasBatchJobs));
        OnPropertyChanged(nameof(ShowBatchEmpty));

        var batchId = CurrentBatchId;
        if (batchId is not null)
        {
            var recent = RecentBatches.FirstOrDefault(item => item.BatchId == batchId);
            if (recent is not null)
            {
                recent.JobCount = BatchJobs.Count;
                recent.DoneCount = CompletedCount + FailedCount + CancelledCount;
            }
        }
    }

    /// <summary>
    /// Raised by ImportFileCommand; no file is read until ImportFileAsync is called with a path.
    /// </summary>
    public event Action? ImportFileRequested;

    public AsyncRelayCommand ParseImportCommand { get; }

    public AsyncRelayCommand ImportFileCommand { get; }

    public AsyncRelayCommand AddSingleCommand { get; }

    public AsyncRelayCommand<PhoneImportItem> RemoveEntryCommand { get; }

    public AsyncRelayCommand ClearEntriesCommand { get; }

    /// <summary>待外呼号码预览列表（含有效、重复与非法项）。</summary>
    public ObservableCollection<PhoneImportItem> PreviewEntries { get; } = new();

    /// <summary>批量导入文本框原文（粘贴文本入口）。</summary>
    public string ImportText
    {
        get => _importText;
        set
        {
            if (SetProperty(ref _importText, value))
            {
                ParseImportCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>单条手动外呼输入框原文。</summary>
    public string SinglePhone
    {
        get => _singlePhone;
        set
        {
            if (SetProperty(ref _singlePhone, value))
            {
                SinglePhoneError = value.Trim().Length == 0
                    || CallJobApiClient.IsValidPhone(value)
                    ? string.Empty
                    : InvalidPhoneReason;
                AddSingleCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string SinglePhoneError
    {
        get => _singlePhoneError;
        private set => SetProperty(ref _singlePhoneError, value);
    }

    public string ImportFileText
    {
        get => _importFileText;
        private set => SetProperty(ref _importFileText, value);
    }

    public string ImportFileError
    {
        get => _importFileError;
        private set => SetProperty(ref _importFileError, value);
    }

    public int ValidCount
    {
        get => _validCount;
        private set
        {
            if (SetProperty(ref _validCount, value))
            {
                OnPropertyChanged(nameof(ImportStatsText));
                SubmitBatchCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public int DuplicateCount
    {
        get => _duplicateCount;
        private set
        {
            if (SetProperty(ref _duplicateCount, value))
            {
                OnPropertyChanged(nameof(ImportStatsText));
            }
        }
    }

    public int InvalidCount
    {
        get => _invalidCount;
        private set
        {
            if (SetProperty(ref _invalidCount, value))
            {
                OnPropertyChanged(nameof(ImportStatsText));
            }
        }
    }

    /// <summary>有效 / 重复 / 非法三类计数明文。</summary>
    public string ImportStatsText => $"有效 {ValidCount} 个 / 重复 {DuplicateCount} 个 / 非法 {InvalidCount} 个";

    public bool OverLimit
    {
        get => _overLimit;
        private set
        {
            if (SetProperty(ref _overLimit, value))
            {
                OnPropertyChanged(nameof(OverLimitHint));
            }
        }
    }

    /// <summary>超 500 上限提示文案。</summary>
    public string OverLimitHint => OverLimit ? OverLimitHintText : string.Empty;

    public bool HasImportEntries => PreviewEntries.Count > 0;

    public bool ShowImportEmpty => PreviewEntries.Count == 0;

    /// <summary>
    /// If the text yields no tokens, the box is left unchanged; otherwise the tokens are appended
    /// and the box is cleared.
    /// </summary>
    private void ParseImport()
    {
        var tokens = PhoneNumberImportParser.Tokenize(ImportText);
        if (tokens.Count == 0)
        {
            return;
        }

        AddNumbers(tokens);
        ImportText = string.Empty;
    }

    /// <summary>读取文本文件并解析号码。</summary>
    public async Task ImportFileAsync(string path)
    {
        // There is no sign-in check here. The reported count is the number of tokens before
        // validation, so invalid and duplicate tokens are included; on failure the earlier
        // ImportFileText stays.
        try
        {
            var text = await PhoneNumberImportParser.ReadFileTextAsync(path);
            var tokens = PhoneNumberImportParser.Tokenize(text);
            AddNumbers(tokens);
            ImportFileText = $"已导入 {Path.GetFileName(path)}（{tokens.Count} 个候选号码）";
            ImportFileError = string.Empty;
        }
        catch (Exception ex)
        {
            ImportFileError = "导入文件失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Validity is checked again in case this is called while the box is invalid. The raw text is
    /// stored, and normalization happens in RecomputeEntries.
    /// </summary>
    private void AddSingle()
    {
        if (!CallJobApiClient.IsValidPhone(SinglePhone))
        {
            SinglePhoneError = InvalidPhoneReason;
            return;
        }

        AddNumbers(new[] { SinglePhone });
        SinglePhone = string.Empty;
    }

    /// <summary>把新原始条目追加到列表并全量重算；重复与非法保留在列表里供逐条删除。</summary>
    internal void AddNumbers(IReadOnlyList<string> tokens)
    {
        // Tokens are appended after existing entries, so a number already in the list makes each
        // later copy a duplicate, and never the earlier one.
        if (tokens.Count == 0)
        {
            return;
        }

        _rawEntries.AddRange(tokens);
        RecomputeEntries();
    }

    /// <summary>
    /// RecomputeEntries builds exactly one preview item per raw entry in the same order, so the
    /// preview index is also the raw-list index.
    /// </summary>
    private void RemoveEntry(PhoneImportItem item)
    {
        var index = PreviewEntries.IndexOf(item);
        if (index < 0)
        {
            return;
        }

        _rawEntries.RemoveAt(index);
        RecomputeEntries();
    }

    /// <summary>
    /// An empty raw list makes RecomputeEntries zero every count and clear the preview.
    /// </summary>
    private void ClearEntries()
    {
        _rawEntries.Clear();
        RecomputeEntries();
    }

    /// <summary>
    /// Writes the ImportText and SinglePhone backing fields directly, so the setters' validation
    /// and command re-raises are skipped; the error reset and both command updates are done by hand
    /// after.
    /// </summary>
    private void ClearImport()
    {
        _rawEntries.Clear();
        RecomputeEntries();
        _importText = string.Empty;
        OnPropertyChanged(nameof(ImportText));
        _singlePhone = string.Empty;
        OnPropertyChanged(nameof(SinglePhone));
        SinglePhoneError = string.Empty;
        ImportFileText = string.Empty;
        ImportFileError = string.Empty;
        ParseImportCommand.RaiseCanExecuteChanged();
        AddSingleCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Each entry is checked in a fixed order: invalid format, then duplicate of an earlier
    /// normalized value, then the 500 cap. Because seen.Add runs before the cap check, a repeat of
    /// an over-limit number counts as a duplicate. Example: 502 distinct valid numbers plus one
    /// repeat give 500 valid, 2 invalid (over limit) and 1 duplicate.
    /// </summary>
    private void RecomputeEntries()
    {
        var seen = new HashSet<string>();
        var valid = 0;
        var duplicate = 0;
        var invalid = 0;
        var overLimit = false;
        var built = new List<PhoneImportItem>(_rawEntries.Count);
        foreach (var raw in _rawEntries)
        {
            var normalized = CallJobApiClient.NormalizePhone(raw);
            if (!CallJobApiClient.IsValidPhone(normalized))
            {
                invalid++;
                built.Add(new PhoneImportItem(raw, normalized, "invalid", InvalidPhoneReason));
                continue;
            }

            if (!seen.Add(normalized))
            {
                duplicate++;
                built.Add(new PhoneImportItem(raw, normalized, "duplicate", "与列表中的号码重复"));
                continue;
            }

            if (valid >= 500)
            {
                invalid++;
                overLimit = true;
                built.Add(new PhoneImportItem(raw, normalized, "invalid", "超出单批 500 个上限"));
                continue;
            }

            valid++;
            built.Add(new PhoneImportItem(raw, normalized, "valid", string.Empty));
        }

        // The preview is rebuilt in full each time, which keeps its positions in step with
        // _rawEntries.
        PreviewEntries.Clear();
        foreach (var item in built)
        {
            PreviewEntries.Add(item);
        }

        ValidCount = valid;
        DuplicateCount = duplicate;
        InvalidCount = invalid;
        OverLimit = overLimit;
        OnPropertyChanged(nameof(HasImportEntries));
        OnPropertyChanged(nameof(ShowImportEmpty));
        ClearEntriesCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The picker opens before the load starts, so the loading state shows inside it.
    /// </summary>
    private async Task OpenContactPickerAsync()
    {
        IsContactPickerOpen = true;
        await LoadContactsAsync(reset: true);
    }

    /// <summary>
    /// The early return covers direct callers that bypass the commands' CanExecute guard.
    /// </summary>
    private async Task LoadContactsAsync(bool reset)
    {
        if (IsLoadingContacts)
        {
            return;
        }

        IsLoadingContacts = true;
        ContactsError = string.Empty;
        try
        {
            // A reset clears the list only after the response arrives, so the old contacts stay
            // visible during the load and remain if it fails. A failed load does not move
            // _contactPage forward.
            var page = reset ? 1 : _contactPage + 1;
            var result = await _contacts.ListAsync(page, ContactPageSize, ContactSearchQuery);
            if (reset)
            {
                Contacts.Clear();
            }

            foreach (var contact in result.Items)
            {
                // Contacts are deduplicated by Id across pages, which covers rows that shift
                // between page requests.
                if (Contacts.All(option => option.Id != contact.Id))
                {
                    Contacts.Add(new ContactOption(contact));
                }
            }

            _contactPage = page;
            _contactTotal = result.Total;
            // An empty page stops paging even when fewer contacts than the total are held.
            // Example: total 45 with 40 held after two pages leaves load-more enabled.
            HasMoreContacts = Contacts.Count < _contactTotal && result.Items.Count > 0;
        }
        catch (Exception ex)
        {
            ContactsError = ex.Message;
        }
        finally
        {
            IsLoadingContacts = false;
        }
    }

    /// <summary>联系人选择器：选中后把联系人号码加入待外呼列表。</summary>
    private void PickContact(ContactOption contact)
    {
        // Contacts on the do-not-call list are still added; only the confirmation text changes, to
        // add a compliance reminder.
        AddNumbers(new[] { contact.Phone });
        ContactPickedText = contact.IsDnc
            ? $"已添加联系人：{contact.Name}（勿扰名单，请确认合规后再外呼）"
            : $"已添加联系人：{contact.Name}";
        IsContactPickerOpen = false;
    }

    /// <summary>封装任务行视图模型，附带话术版本显示名。</summary>
    internal CallJobItem Wrap(CallJob job) => new(job, ScriptLabelFor(job.ScriptVersionId));

    /// <summary>
    /// A job with no version gets the default-script label. A version not among the loaded Scripts
    /// falls back to a label that shows its numeric id; the label is fixed when the job is wrapped.
    /// </summary>
    private string ScriptLabelFor(long? versionId)
    {
        if (versionId is not long id)
        {
            return "默认话术";
        }

        return Scripts.FirstOrDefault(option => option.VersionId == id)?.Label
               ?? $"剧本版本 #{id}";
    }

    /// <summary>签出时清空外呼页状态，避免下一用户看到上一账号的数据。</summary>
    public void Reset()
    {
        // The timer is stopped first and the activation generation bumped, so neither a tick nor a
        // pending ActivateAsync refills state during the clear. CurrentBatchId is nulled before
        // RecomputeBatchStats, so no recent entry is updated, and any batch refresh still in
        // flight discards its answer.
        Deactivate();
        ClearImport();
        ContactPickedText = string.Empty;
        SubmitError = string.Empty;
        SubmitSummaryText = string.Empty;
        ServerInvalidItems.Clear();
        OnPropertyChanged(nameof(HasServerInvalid));
        Scripts.Clear();
        SelectedScript = null;
        ScriptsError = string.Empty;
        NoOnlineDevice = true;
        DevicesError = string.Empty;
        CurrentBatchId = null;
        BatchJobs.Clear();
        RecomputeBatchStats();
        BatchError = string.Empty;
        RecentBatches.Clear();
        OnPropertyChanged(nameof(ShowRecentBatchesEmpty));
        Contacts.Clear();
        ContactSearchQuery = string.Empty;
        ContactsError = string.Empty;
        HasMoreContacts = false;
        _contactPage = 0;
        _contactTotal = 0;
        IsContactPickerOpen = false;
        SubmitBatchCommand.RaiseCanExecuteChanged();
    }

    #region 定时轮询（队列进度轮询只在能力页活动态进行）

    /// <summary>外呼是否定时轮询队列进度中；离开能力页时自动停止。</summary>
    public bool IsPollingActive => _timer.IsEnabled;

    /// <summary>进入能力页：完整刷新 + 启动定时轮询。</summary>
    public async Task ActivateAsync()
    {
        // The refresh completes before polling starts, so the first tick arrives one interval
        // after fresh data.
        if (!_signedIn())
        {
            return;
        }

        // Example: ActivateAsync sets generation 1, then Deactivate raises it to 2 during the
        // refresh; since 1 ≠ 2 the timer stays stopped. Of two overlapping activations, only the
        // later one starts it.
        var activation = ++_activation;
        await RefreshAsync();
        if (_signedIn() && _activation == activation)
        {
            _timer.Start();
        }
    }

    /// <summary>离开能力页（流水线徽章 / 其他业务页 / 退出登录）：停止轮询。</summary>
    public void Deactivate()
    {
        // Bumping the generation also stops an ActivateAsync that is still awaiting its refresh
        // from starting the timer afterwards.
        _activation++;
        _timer.Stop();
    }

    /// <summary>轮询单拍：有当前批次时静默刷新进度（不闪 loading），设备状态同步刷新。</summary>
    public async Task PollPendingAsync()
    {
        // The tick already runs on the dispatcher thread; the flag covers a poll whose awaits
        // outlast the interval, so the next tick returns at once instead of stacking requests.
        if (!_signedIn() || Interlocked.Exchange(ref _polling, 1) == 1)
        {
            return;
        }

        try
        {
            if (CurrentBatchId is not null)
            {
                // The refresh runs without the loading state, and the device query runs even when
                // no batch is selected.
                await RefreshBatchAsync(showLoading: false);
            }

            await RefreshDevicesAsync();
        }
        finally
        {
            // Cleared in finally so a throwing refresh cannot block every later tick.
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    #endregion
}
