/*
 * Runs a creative-generation tab. It checks a chosen product image and builds a submit request
 * from the kind, goal, style and text fields plus an optional gallery template. Each request
 * carries an idempotency key that is reused on retries until a field changes or a submit succeeds.
 * ActivateAsync refreshes the job list and then starts a dispatcher timer that polls pending jobs
 * and replaces their list entries. Quota from the billing subscription feeds the duration text,
 * the template hints and the submit guard. Previews fetch a result URL, and video previews are
 * downloaded to a temp file that is deleted when it is replaced or cleared.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Calnolin.Client.Models;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

/// <summary>
/// AI 创意 tab：提交图生视频/图片任务、轮询列表状态、预览结果。
/// 表层保留视频语义：Submit、VideoMonthly、MaxVideoSeconds、creative_scene、提交成功消息。
/// 图片语义统一带显式「图片」字样。
/// </summary>
public sealed partial class CreativeViewModel : ObservableObject
{
    /// <summary>
    /// Used when the constructor receives no poll interval.
    /// </summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// SetImage compares the file extension against these values, ignoring case, so ".PNG" is
    /// accepted.
    /// </summary>
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".webp"];

    public ObservableCollection<CreativeJobItem> Jobs { get; } = new();

    private string _imagePath = string.Empty;
    private bool _isVideoKind = true;
    private CreativeOption _selectedGoal = CreativeOptions.Goals[0];
    private CreativeOption _selectedStyle = CreativeOptions.Styles[0];
    private string _productName = string.Empty;
    private string _slogan = string.Empty;
    private ImageSource? _previewImage;
    private bool _isSubmitting;
    private string _statusText = string.Empty;
    private bool _statusIsError;
    private Uri? _resultPreviewUri;
    private BitmapImage? _resultPreviewImage;
    private Uri? _resultPreviewFileUri;
    private string? _previewTempFile;
    private bool _isVideoPreview;
    private CreativeJobItem? _previewItem;
    private SubscriptionInfo? _subscription;
    private CreativeChatViewModel? _chat;
    /// <summary>
    /// Created on the first submit attempt and reused if that attempt fails, so a retry of the same
    /// form sends the same key. Every input setter, SetImage and SelectedRef clear it, so an edited
    /// form gets a fresh key. A successful submit clears it too.
    /// </summary>
    private string? _submitIdempotencyKey;
    /// <summary>
    /// Generation counter bumped by ActivateAsync and Deactivate; ActivateAsync starts the timer
    /// only if its own generation is still current after its refresh completes.
    /// </summary>
    private int _activation;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked so a timer tick that fires while a poll is still
    /// awaiting returns immediately instead of overlapping.
    /// </summary>
    private int _polling;

    /// <summary>
    /// Created on first access and handed this instance.
    /// </summary>
    public CreativeChatViewModel Chat => _chat ??= new CreativeChatViewModel(this);

    public void InvalidateSubmitKey() => _submitIdempotencyKey = null;

    /// <summary>
    /// Asks the API for the job's result URL and turns it into a Uri through the API's resolver,
    /// the same two steps ViewResultAsync uses.
    /// </summary>
    public async Task<Uri> ResolveResultUriAsync(long jobId)
    {
        CreativeResultUrl result = await _api.GetResultUrlAsync(jobId);
        return _api.ResolveResultUrl(result.Url);
    }
    private readonly ICreativeApi _api;
    private readonly IBillingApi _billing;
    private readonly Func<bool> _signedIn;
    private readonly DispatcherTimer _timer;

    public CreativeViewModel(ICreativeApi api, IBillingApi billing, Func<bool> signedIn, TimeSpan? pollInterval = null)
    {
        _api = api;
        _billing = billing;
        _signedIn = signedIn;
        _timer = new DispatcherTimer { Interval = pollInterval ?? DefaultPollInterval };
        // The tick does not await the poll; PollPendingAsync guards against overlap itself through
        // _polling.
        _timer.Tick += (_, _) => _ = PollPendingAsync();

        Gallery = new CreativeGalleryViewModel(api, signedIn);
        // A generate request from the gallery is routed through ApplyGalleryTemplate, which can
        // reject templates that cannot generate.
        Gallery.GenerateRequested += item => ApplyGalleryTemplate(item.Model);

        ClearRefCommand = new AsyncRelayCommand(() =>
        {
            SelectedRef = null;
            return Task.CompletedTask;
        });

        // Submit needs a signed-in user, an accepted image, no submit in flight and a template
        // that is not quota-blocked. RaiseImage, the IsSubmitting setter and RaiseRef re-query
        // this predicate.
        SubmitCommand = new AsyncRelayCommand(SubmitAsync, () => _signedIn() && HasImage && !IsSubmitting && !RefQuotaBlocked);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => _signedIn() && !IsSubmitting);
        ViewResultCommand = new AsyncRelayCommand<CreativeJobItem>(ViewResultAsync, item => item is not null && item.CanViewResult);
    }

    public IReadOnlyList<CreativeOption> Goals => CreativeOptions.Goals;
    public IReadOnlyList<CreativeOption> Styles => CreativeOptions.Styles;
    public AsyncRelayCommand SubmitCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand<CreativeJobItem> ViewResultCommand { get; }
    public bool SignedIn => _signedIn();

    public bool IsVideoKind
    {
        get => _isVideoKind;
        set
        {
            // A real change invalidates the idempotency key. It also notifies the properties
            // derived from the kind, including EffectiveGoalKey through OnKindChanged.
            if (SetProperty(ref _isVideoKind, value))
            {
                _submitIdempotencyKey = null;
                OnPropertyChanged(nameof(IsImageKind));
                OnPropertyChanged(nameof(ShowGoal));
                OnKindChanged();
            }
        }
    }

    public bool IsImageKind => !_isVideoKind;

    public bool ShowGoal => _isVideoKind;

    public CreativeOption SelectedGoal
    {
        get => _selectedGoal;
        // While a video template is selected, any assigned goal is replaced by the scene goal, so
        // the field cannot leave the locked value.
        set { if (SetProperty(ref _selectedGoal, IsRefGoalLocked ? LockedRefGoal : value)) _submitIdempotencyKey = null; }
    }

    public CreativeOption SelectedStyle
    {
        get => _selectedStyle;
        set { if (SetProperty(ref _selectedStyle, value)) _submitIdempotencyKey = null; }
    }

    public string ProductName
    {
        get => _productName;
        set { if (SetProperty(ref _productName, value)) _submitIdempotencyKey = null; }
    }

    public string Slogan
    {
        get => _slogan;
        set { if (SetProperty(ref _slogan, value)) _submitIdempotencyKey = null; }
    }

    public bool HasImage => _imagePath.Length > 0;
    public string ImagePath => _imagePath;

    public string ImageName => HasImage ? Path.GetFileName(_imagePath) : "尚未选择产品图";

    public ImageSource? PreviewImage
    {
        get => _previewImage;
        private set => SetProperty(ref _previewImage, value);
    }

    public bool IsSubmitting
    {
        get => _isSubmitting;
        private set
        {
            if (SetProperty(ref _isSubmitting, value))
            {
                // Both commands read IsSubmitting in their can-execute checks, so they are
                // re-queried whenever it flips.
                SubmitCommand.RaiseCanExecuteChanged();
                RefreshCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool IsStatusError
    {
        get => _statusIsError;
        private set => SetProperty(ref _statusIsError, value);
    }

    /// <summary>
    /// Both monthly values are null when no subscription has been loaded, for example after Reset;
    /// HasQuota then reads false.
    /// </summary>
    public long? VideoMonthly => BillingFormat.Long(_subscription?.Entitlements, "creative_video_monthly");
    public long? ImageMonthly => BillingFormat.Long(_subscription?.Entitlements, "creative_image_monthly");
    public bool HasQuota => VideoMonthly is > 0 || ImageMonthly is > 0;
    /// <summary>
    /// Combines the monthly entitlement with the used and remaining counts reported in the
    /// subscription usage through CreativeQuota.Remaining.
    /// </summary>
    public long? VideoRemaining => CreativeQuota.Remaining(VideoMonthly, _subscription?.Usage?.CreativeVideoUsed, _subscription?.Usage?.CreativeVideoRemaining);
    public long? ImageRemaining => CreativeQuota.Remaining(ImageMonthly, _subscription?.Usage?.CreativeImageUsed, _subscription?.Usage?.CreativeImageRemaining);
    // MaxVideoSeconds 保留视频语义：按视频剩余配额计算最大秒数
    public int MaxVideoSeconds => CreativeQuota.MaxVideoSecondsFor(VideoRemaining ?? 0);
    /// <summary>
    /// A remaining count that cannot be determined is shown as a dash rather than zero.
    /// </summary>
    public string QuotaText => HasQuota ? $"创意视频剩余 {VideoRemaining?.ToString() ?? "—"} 次 · 创意图片剩余 {ImageRemaining?.ToString() ?? "—"} 次" : "当前套餐未包含创意生成额度";
    public string MaxDurationText => $"当前最多可生成 {MaxVideoSeconds} 秒视频";

    public Uri? ResultPreviewUri
    {
        get => _resultPreviewUri;
        // HasPreview is derived from this URI, so it is raised only when the URI actually changes.
        private set { if (SetProperty(ref _resultPreviewUri, value)) OnPropertyChanged(nameof(HasPreview)); }
    }

    public bool HasPreview => _resultPreviewUri is not null;

    public BitmapImage? ResultPreviewImage
    {
        get => _resultPreviewImage;
        private set => SetProperty(ref _resultPreviewImage, value);
    }

    public Uri? ResultPreviewFileUri
    {
        get => _resultPreviewFileUri;
        private set => SetProperty(ref _resultPreviewFileUri, value);
    }

    public bool IsVideoPreview
    {
        get => _isVideoPreview;
        private set => SetProperty(ref _isVideoPreview, value);
    }

    public CreativeJobItem? PreviewItem
    {
        get => _previewItem;
        private set => SetProperty(ref _previewItem, value);
    }

    /// <summary>
    /// A null or empty path clears the image. A path that is missing, has an unlisted extension or
    /// is larger than CreativeApiClient.MaxImageBytes only sets an error status and keeps the
    /// previous image. The checks run in that order.
    /// </summary>
    public void SetImage(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            _imagePath = string.Empty;
            PreviewImage = null;
            _submitIdempotencyKey = null;
            RaiseImage();
            return;
        }
        FileInfo info = new FileInfo(path);
        if (!info.Exists)
        {
            SetStatus("产品图不存在，请重新选择", true);
            return;
        }
        if (!ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
        {
            SetStatus("仅支持 JPG / JPEG / PNG / BMP / WEBP 图片", true);
            return;
        }
        if (info.Length > CreativeApiClient.MaxImageBytes)
        {
            SetStatus("产品图不能超过 10 MB", true);
            return;
        }
        _imagePath = path;
        PreviewImage = CreativeThumbnail.Load(path);
        _submitIdempotencyKey = null;
        SetStatus(string.Empty, false);
        RaiseImage();
    }

    /// <summary>
    /// Loads the first page of 20 jobs, replaces the whole list, then reloads quota. The list is
    /// cleared only after the fetch succeeds, so a failed call leaves the old entries and shows the
    /// error.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (!_signedIn()) return;
        try
        {
            CreativeJobPage page = await _api.ListAsync(1, 20);
            Jobs.Clear();
            foreach (CreativeJob job in page.Items)
                Jobs.Add(new CreativeJobItem(job, PosterUriFor(job)));
            await RefreshQuotaAsync();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Looks up the result URL again on each save and downloads it to the given path; failures are
    /// reported through the status text.
    /// </summary>
    public async Task SaveResultAsync(CreativeJobItem item, string destinationPath)
    {
        try
        {
            CreativeResultUrl result = await _api.GetResultUrlAsync(item.Id);
            await _api.DownloadResultAsync(result.Url, destinationPath);
            SetStatus("已保存到 " + destinationPath, false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    public void ClearPreview()
    {
        ResultPreviewUri = null;
        ResultPreviewImage = null;
        ResultPreviewFileUri = null;
        IsVideoPreview = false;
        PreviewItem = null;
        // The path is detached from the field before deletion so the field never points at a file
        // that is being removed.
        string? old = _previewTempFile;
        _previewTempFile = null;
        MediaHttp.TryDelete(old);
    }

    public void Reset()
    {
        // Deactivate runs first so the timer stops and any ActivateAsync still awaiting its
        // refresh sees a newer generation and does not restart polling.
        Deactivate();
        Jobs.Clear();
        _subscription = null;
        SetImage(null);
        ProductName = string.Empty;
        Slogan = string.Empty;
        ClearPreview();
        SetStatus(string.Empty, false);
        RaiseQuota();
        OnReset();
    }

    private void OnQuotaChanged()
    {
        RaiseRef();
    }

    /// <summary>
    /// First throws if Goals has no "creative_scene" option, so that option must exist for this
    /// type to initialize.
    /// </summary>
    private static readonly CreativeOption LockedRefGoal =
        CreativeOptions.Goals.First(option => option.Key == "creative_scene");

    private void OnKindChanged()
    {
        OnPropertyChanged(nameof(EffectiveGoalKey));
    }

    private void OnReset()
    {
        SelectedRef = null;
        _isGalleryTab = false;
        OnPropertyChanged(nameof(IsGalleryTab));
        Gallery.Reset();
    }

    /// <summary>
    /// Empty or whitespace product name and slogan are sent as null, and other values are trimmed.
    /// The key survives a failed call for the next retry. If the quota refresh fails after a
    /// successful submit, the job stays in the list but the status shows the error.
    /// </summary>
    private async Task SubmitAsync()
    {
        IsSubmitting = true;
        try
        {
            CreativeSubmit request = new CreativeSubmit(
                _imagePath,
                IsVideoKind ? "video" : "image",
                EffectiveGoalKey,
                SelectedStyle.Key,
                string.IsNullOrWhiteSpace(ProductName) ? null : ProductName.Trim(),
                string.IsNullOrWhiteSpace(Slogan) ? null : Slogan.Trim(),
                SelectedRef?.Source,
                SelectedRef?.Id);
            string key = _submitIdempotencyKey ?? (_submitIdempotencyKey = Guid.NewGuid().ToString());
            CreativeJob job = await _api.SubmitAsync(request, key);
            _submitIdempotencyKey = null;
            // New jobs go to the top, matching the order of the list loaded by RefreshAsync.
            Jobs.Insert(0, new CreativeJobItem(job, PosterUriFor(job)));
            // 图片与视频分别说明，消灭歧义
            SetStatus("已提交" + CreativeOptions.StyleLabel(job.Style) + (job.Kind == "video" ? "视频" : "图片") + "任务，生成完成后自动刷新", false);
            await RefreshQuotaAsync();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// The video download and image load finish before any preview property changes, so a failure
    /// keeps the previous preview and shows only an error status.
    /// </summary>
    private async Task ViewResultAsync(CreativeJobItem? item)
    {
        if (item is null || !item.CanViewResult) return;
        try
        {
            CreativeResultUrl result = await _api.GetResultUrlAsync(item.Id);
            Uri uri = _api.ResolveResultUrl(result.Url);
            string? newFile = null;
            if (item.IsVideo)
            {
                // Video 预览前本地落盘（.mp4），退出/切换时删除
                newFile = await MediaHttp.DownloadToTempFileAsync(uri, ".mp4");
            }
            // Non-video results are loaded as a bitmap through VideoPosterLoader; video results
            // set no image.
            BitmapImage? poster = item.IsVideo
                ? null
                : await VideoPosterLoader.LoadAsync(uri, CancellationToken.None, 480);
            // Swaps in the new temp file and deletes the old one only when it is a different path;
            // image previews set the file to null and remove any earlier video file.
            string? old = _previewTempFile;
            _previewTempFile = newFile;
            IsVideoPreview = item.IsVideo;
            PreviewItem = item;
            ResultPreviewImage = poster;
            ResultPreviewFileUri = newFile is null ? null : new Uri(newFile);
            ResultPreviewUri = uri;
            if (old != newFile) MediaHttp.TryDelete(old);
            SetStatus(string.Empty, false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    public void ReportPreviewFailure(string message)
    {
        SetStatus(message, true);
    }

    /// <summary>
    /// Exceptions propagate, and each caller catches them and reports them in the status.
    /// </summary>
    private async Task RefreshQuotaAsync()
    {
        _subscription = await _billing.GetSubscriptionAsync();
        RaiseQuota();
    }

    private void RaiseImage()
    {
        OnPropertyChanged(nameof(HasImage));
        OnPropertyChanged(nameof(ImageName));
        SubmitCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Ends with OnQuotaChanged because the template hint and block state read VideoRemaining and
    /// must be refreshed together with the quota texts.
    /// </summary>
    private void RaiseQuota()
    {
        OnPropertyChanged(nameof(VideoMonthly));
        OnPropertyChanged(nameof(ImageMonthly));
        OnPropertyChanged(nameof(VideoRemaining));
        OnPropertyChanged(nameof(ImageRemaining));
        OnPropertyChanged(nameof(HasQuota));
        OnPropertyChanged(nameof(MaxVideoSeconds));
        OnPropertyChanged(nameof(QuotaText));
        OnPropertyChanged(nameof(MaxDurationText));
        OnQuotaChanged();
    }

    private void SetStatus(string text, bool isError)
    {
        StatusText = text;
        IsStatusError = isError;
    }

    /// <summary>仅 Activate 后且非 Deactivate 中为 true。</summary>
    public bool IsPollingActive => _timer.IsEnabled;

    /// <summary>
    /// Example: ActivateAsync takes generation 1, and Deactivate runs during the refresh and raises
    /// _activation to 2. The check fails and the timer stays stopped.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (!_signedIn()) return;
        int generation = ++_activation;
        await RefreshAsync();
        if (_signedIn() && _activation == generation)
            _timer.Start();
    }

    public void Deactivate()
    {
        _activation++;
        _timer.Stop();
    }

    /// <summary>
    /// Polls a snapshot of the pending items because the list is modified while awaiting. An item
    /// no longer in the list, such as after a refresh, gets IndexOf -1 and its update is dropped.
    /// One failing job reports its error without stopping the others.
    /// </summary>
    public async Task PollPendingAsync()
    {
        if (!_signedIn() || Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            bool finished = false;
            foreach (CreativeJobItem item in Jobs.Where(item => item.IsPending).ToArray())
            {
                try
                {
                    CreativeJob latest = await _api.GetAsync(item.Id);
                    int index = Jobs.IndexOf(item);
                    if (index >= 0)
                        Jobs[index] = new CreativeJobItem(latest, PosterUriFor(latest));
                    // Quota is reloaded only when at least one job reached a terminal status in
                    // this pass.
                    finished |= latest.Status is "succeeded" or "failed";
                }
                catch (Exception ex)
                {
                    SetStatus(ex.Message, true);
                }
            }
            if (finished)
            {
                try { await RefreshQuotaAsync(); }
                catch (Exception ex) { SetStatus(ex.Message, true); }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    public CreativeGalleryViewModel Gallery { get; }
    public AsyncRelayCommand ClearRefCommand { get; }

    private bool _isGalleryTab;
    /// <summary>
    /// Switching to the gallery tab starts gallery activation without awaiting it; switching away
    /// does nothing.
    /// </summary>
    public bool IsGalleryTab { get => _isGalleryTab; set { if (SetProperty(ref _isGalleryTab, value) && value) _ = Gallery.ActivateAsync(); } }

    private CreativeGalleryItem? _selectedRef;
    public CreativeGalleryItem? SelectedRef
    {
        get => _selectedRef;
        private set
        {
            if (SetProperty(ref _selectedRef, value))
            {
                _submitIdempotencyKey = null;
                RaiseRef();
            }
        }
    }

    public bool HasRef => _selectedRef is not null;
    /// <summary>
    /// Only video templates lock the goal; image templates leave it free.
    /// </summary>
    public bool IsRefGoalLocked => _selectedRef?.IsVideo == true;
    /// <summary>
    /// Image submissions carry no goal, so this is null whenever the kind is image.
    /// </summary>
    public string? EffectiveGoalKey => IsVideoKind
        ? (IsRefGoalLocked ? LockedRefGoal.Key : _selectedGoal.Key)
        : null;
    public string RefTitleText => _selectedRef is null
        ? string.Empty
        : (_selectedRef.IsVideo
            ? $"已选模板：{_selectedRef.Title} · {_selectedRef.Model.DurationSeconds ?? 0} 秒"
            : $"已选模板：{_selectedRef.Title}");
    /// <summary>
    /// The video cost is computed from the template length. The maximum output is shown only when
    /// the remaining video quota is known; otherwise the hint says the server decides.
    /// </summary>
    public string RefHintText
    {
        get
        {
            if (_selectedRef is null)
                return string.Empty;
            if (!_selectedRef.IsVideo)
                return "图片同款扣 1 次";
            int templateSec = _selectedRef.Model.DurationSeconds ?? 0;
            int cost = CreativeQuota.RefVideoCost(templateSec);
            if (VideoRemaining is not long remaining)
                return $"含模板秒数共扣 {cost} 次（剩余配额以服务端为准）";
            int maxSeconds = CreativeQuota.RefMaxOutput(templateSec, remaining);
            return $"含模板秒数共扣 {cost} 次、最长可生成 {maxSeconds} 秒";
        }
    }
    /// <summary>
    /// Blocks only a video template with a known remaining quota, when the output it allows is
    /// under 5 seconds or the remaining count is below the template cost. An unknown quota never
    /// blocks.
    /// </summary>
    public bool RefQuotaBlocked
    {
        get
        {
            CreativeGalleryItem? template = _selectedRef;
            if (template is null || !template.IsVideo || VideoRemaining is not long remaining)
                return false;
            int templateSec = template.Model.DurationSeconds ?? 0;
            return CreativeQuota.RefMaxOutput(templateSec, remaining) < 5
                || remaining < CreativeQuota.RefVideoCost(templateSec);
        }
    }

    public string RefBlockedText => RefQuotaBlocked ? "剩余配额不足以生成同款，请升级套餐或清除模板" : string.Empty;

    /// <summary>
    /// The kind is set first, then the template, then the goal, so a video template's goal is
    /// forced to the scene goal by the SelectedGoal setter. For an image template, an unknown goal
    /// key falls back to the scene goal.
    /// </summary>
    public void ApplyGalleryTemplate(GalleryItem template)
    {
        if (!template.CanGenerate)
        {
            SetStatus("模板超过15秒暂不支持同款", true);
            return;
        }
        IsVideoKind = template.Kind == "video";
        SelectedStyle = Styles.FirstOrDefault(option => option.Key == template.Style) ?? SelectedStyle;
        SelectedRef = new CreativeGalleryItem(template);
        SelectedGoal = Goals.FirstOrDefault(option => option.Key == (template.Goal ?? LockedRefGoal.Key)) ?? LockedRefGoal;
        IsGalleryTab = false;
        SetStatus("已选择同款模板「" + template.Title + "」，选择产品图后即可提交", false);
    }

    /// <summary>
    /// Sharing requires consent and is refused locally without it; unsharing is sent regardless of
    /// consent. The returned job replaces the list entry if it is still present.
    /// </summary>
    public async Task ShareAsync(CreativeJobItem item, bool shared, bool consent)
    {
        if (shared && !consent) { SetStatus("分享前需要确认授权", true); return; }
        try
        {
            CreativeJob updated = await _api.ShareAsync(item.Id, shared, consent);
            int index = Jobs.IndexOf(item);
            if (index >= 0) Jobs[index] = new CreativeJobItem(updated, PosterUriFor(updated));
            SetStatus(shared ? "已分享到案例广场" : "已取消分享", false);
        }
        catch (Exception ex) { SetStatus(ex.Message, true); }
    }

    private void RaiseRef()
    {
        OnPropertyChanged(nameof(HasRef));
        OnPropertyChanged(nameof(IsRefGoalLocked));
        OnPropertyChanged(nameof(EffectiveGoalKey));
        OnPropertyChanged(nameof(RefTitleText));
        OnPropertyChanged(nameof(RefHintText));
        OnPropertyChanged(nameof(RefQuotaBlocked));
        OnPropertyChanged(nameof(RefBlockedText));
        SubmitCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// An empty poster URL gives no poster URI; otherwise it is resolved with the same resolver as
    /// result URLs.
    /// </summary>
    private Uri? PosterUriFor(CreativeJob job) =>
        job.PosterUrl.Length > 0 ? _api.ResolveResultUrl(job.PosterUrl) : null;
}
