/*
 * Drives a paged gallery of templates and user shares. LoadAsync fetches a page through
 * ICreativeApi and wraps each model in a CreativeGalleryItem. It then fills covers in the
 * background: posters for video cards, and previews for image cards, whose size is decoded before
 * the bitmap. A generation counter shared by KindFilter, Reset and LoadAsync makes an older load
 * drop its results. Per-kind totals are cached for the filter counts. The preview and generate
 * commands raise events for the view rather than acting themselves.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows.Media.Imaging;
using Calnolin.Client.Models;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

public sealed class CreativeGalleryItem : ObservableObject
{
    public const double CoverDesignWidth = 220;
    public const double DefaultCoverHeight = 160;
    /// <summary>
    /// Both ratios are height over width, matching CoverAspectRatio: 4 / 5.5 ≈ 0.727 for images and
    /// 9 / 16 = 0.5625 for a 16:9 video frame.
    /// </summary>
    public const double DefaultCoverAspectRatio = 4d / 5.5d;
    public const double VideoCoverAspectRatio = 9d / 16d;

    private System.Uri? _previewUri;
    private System.Uri? _posterUri;
    private BitmapImage? _coverImage;
    private BitmapImage? _posterImage;
    private double _coverAspectRatio;

    public CreativeGalleryItem(GalleryItem model)
    {
        Model = model;
        // Starts from a fixed ratio chosen by kind; within this view model only image cards
        // replace it, once LoadImagePreviewsAsync has decoded their preview.
        _coverAspectRatio = IsVideo ? VideoCoverAspectRatio : DefaultCoverAspectRatio;
    }

    public GalleryItem Model { get; }
    public string Source => Model.Source;
    public long Id => Model.Id;
    /// <summary>
    /// Any Kind other than exactly "video" is treated as an image.
    /// </summary>
    public bool IsVideo => Model.Kind == "video";
    public bool IsImage => !IsVideo;
    public string Title => Model.Title;
    public string KindText => IsVideo ? "视频" : "图片";
    public string StyleText => CreativeOptions.StyleLabel(Model.Style);
    public string DurationText => Model.DurationSeconds is { } value ? $"{value} 秒" : string.Empty;
    public string MetaText => DurationText.Length > 0 ? StyleText + " · " + DurationText : StyleText;
    public bool CanGenerate => Model.CanGenerate;
    public bool IsFeatured => Model.Featured;
    public bool IsOfficial => Source == "template";
    public string SourceText => IsOfficial ? "官方模板" : "用户分享";
    public string DurationBadgeText => Model.DurationSeconds is { } value ? $"{value}s" : string.Empty;
    public string DisabledReason => Model.CanGenerate ? string.Empty : IsVideo ? "模板超过15秒暂不支持同款" : "该素材暂不支持同款";
    public System.Uri? PreviewUri { get => _previewUri; set => SetProperty(ref _previewUri, value); }
    public System.Uri? PosterUri { get => _posterUri; set => SetProperty(ref _posterUri, value); }
    public BitmapImage? CoverImage { get => _coverImage; set => SetProperty(ref _coverImage, value); }
    public BitmapImage? PosterImage { get => _posterImage; set => SetProperty(ref _posterImage, value); }

    /// <summary>
    /// Height/width ratio of this card's cover.
    /// </summary>
    public double CoverAspectRatio
    {
        get => _coverAspectRatio;
        set => SetProperty(ref _coverAspectRatio, value);
    }

    /// <summary>
    /// Returns height divided by width, so 800×600 gives 0.75. A zero or negative dimension falls
    /// back to the default image ratio instead of dividing by zero.
    /// </summary>
    public static double CoverAspectRatioFor(int pixelWidth, int pixelHeight)
    {
        return pixelWidth > 0 && pixelHeight > 0
            ? (double)pixelHeight / pixelWidth
            : DefaultCoverAspectRatio;
    }
}

/// <summary>
/// Gallery state: loading, filter, pagination and preview-URL rules live here;
/// presentation subscribes to the request events.
/// </summary>
public sealed class CreativeGalleryViewModel : ObservableObject
{
    public const int PageSize = 20;

    /// <summary>
    /// Maps the null "all" filter to the empty string so it can share the dictionary with "video"
    /// and "image".
    /// </summary>
    private static string KindKey(string? kind) => kind ?? string.Empty;

    private readonly ICreativeApi _api;
    /// <summary>
    /// Checked in every command's can-execute and at the start of each load; when it returns false
    /// nothing is fetched.
    /// </summary>
    private readonly System.Func<bool> _signedIn;
    private readonly IImageCoverDecoder _coverDecoder;
    private string? _kindFilter;
    private bool _isLoading;
    private string _errorText = string.Empty;
    private bool _hasLoaded;
    private int _total;
    /// <summary>
    /// Last page merged into Items; LoadAsync(false) asks for _page + 1.
    /// </summary>
    private int _page;
    /// <summary>
    /// Bumped by a filter change and by Reset: a load of an older generation writes nothing more.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Last known total per filter key, written after each successful load and cleared only by
    /// Reset, so the tab counts survive a filter switch.
    /// </summary>
    private readonly Dictionary<string, int> _totalByKind = new();

    public ObservableCollection<CreativeGalleryItem> Items { get; } = new();

    /// <summary>Constructor for callers that do not inject an image decoder.</summary>
    public CreativeGalleryViewModel(ICreativeApi api, System.Func<bool> signedIn)
        : this(api, signedIn, new BitmapImageCoverDecoder())
    {
    }

    public CreativeGalleryViewModel(ICreativeApi api, System.Func<bool> signedIn, IImageCoverDecoder coverDecoder)
    {
        _api = api;
        _signedIn = signedIn;
        _coverDecoder = coverDecoder;
        RefreshCommand = new AsyncRelayCommand(() => LoadAsync(true), () => _signedIn() && !IsLoading);
        LoadMoreCommand = new AsyncRelayCommand(() => LoadAsync(false), () => _signedIn() && !IsLoading && HasMore);
        PreviewCommand = new AsyncRelayCommand<CreativeGalleryItem?>(PreviewAsync, item => item != null);
        GenerateCommand = new AsyncRelayCommand<CreativeGalleryItem?>(item =>
        {
            // The can-execute predicate only lets through a non-null item that can generate, hence
            // the null-forgiving operator.
            GenerateRequested?.Invoke(item!);
            return Task.CompletedTask;
        }, item => _signedIn() && item is { CanGenerate: true });
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand LoadMoreCommand { get; }
    public AsyncRelayCommand<CreativeGalleryItem?> PreviewCommand { get; }
    public AsyncRelayCommand<CreativeGalleryItem?> GenerateCommand { get; }
    public event System.Action<CreativeGalleryItem>? GenerateRequested;
    public event System.Action<System.Uri, string>? VideoPreviewRequested;
    public event System.Action<System.Uri, string>? ImagePreviewRequested;

    /// <summary>Null = all, "video" = video only, "image" = image only.</summary>
    public string? KindFilter
    {
        get => _kindFilter;
        set
        {
            // SetProperty returns false for an unchanged value, so selecting the current filter
            // again does not reload.
            if (!SetProperty(ref _kindFilter, value)) return;
            OnPropertyChanged(nameof(IsAllFilter));
            OnPropertyChanged(nameof(IsVideoFilter));
            OnPropertyChanged(nameof(IsImageFilter));
            NotifyCounts();
            // The load still running (its list or its previews) is of the old filter; it gives
            // way, so this reload isn't skipped.
            _generation++;
            // Clearing IsLoading is what lets the reload below pass LoadAsync's busy guard. The
            // old load's finally block then sees a stale generation and leaves IsLoading alone.
            IsLoading = false;
            // Not awaited; LoadAsync catches its own exceptions into ErrorText.
            _ = LoadAsync(true);
        }
    }
    public bool IsAllFilter => _kindFilter == null;
    public bool IsVideoFilter => _kindFilter == "video";
    public bool IsImageFilter => _kindFilter == "image";

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (!SetProperty(ref _isLoading, value)) return;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(ShowInitialLoading));
            OnPropertyChanged(nameof(IsLoadingMore));
            OnPropertyChanged(nameof(LoadMoreText));
            RefreshCommand.RaiseCanExecuteChanged();
            LoadMoreCommand.RaiseCanExecuteChanged();
        }
    }

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            if (!SetProperty(ref _errorText, value)) return;
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(IsEmpty));
        }
    }
    public bool HasError => _errorText.Length > 0;

    public int Total
    {
        get => _total;
        private set
        {
            if (!SetProperty(ref _total, value)) return;
            OnPropertyChanged(nameof(HasMore));
            LoadMoreCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Compares loaded cards with the server total: 40 loaded of 57 means another page can be
    /// requested.
    /// </summary>
    public bool HasMore => Items.Count < Total;
    /// <summary>
    /// True only after a finished load with no items and no error, so the empty state is not shown
    /// before the first load or while one runs.
    /// </summary>
    public bool IsEmpty => _hasLoaded && !IsLoading && !HasError && Items.Count == 0;
    public bool ShowInitialLoading => IsLoading && Items.Count == 0;
    public string TotalText => Total > 0 ? $"{Total} 个案例" : string.Empty;
    public string AllCountText => CountTextFor(null);
    public string VideoCountText => CountTextFor("video");
    public string ImageCountText => CountTextFor("image");
    public bool IsLoadingMore => IsLoading && Items.Count > 0;
    public string LoadMoreText => IsLoadingMore ? "正在加载…" : "加载更多";
    public string LoadedSummaryText => Total > 0 ? $"已展示 {Items.Count} / {Total}" : string.Empty;

    private string CountTextFor(string? kind) => CountFor(kind) is { } value ? value.ToString() : string.Empty;

    /// <summary>
    /// Prefers the cached total for that filter. Without one, it can only count locally when the
    /// unfiltered list is fully loaded: with Total 12 and all 12 items present, the video count is
    /// the number of items whose Kind is "video". Otherwise it returns null, shown as empty text.
    /// </summary>
    private int? CountFor(string? kind)
    {
        if (_totalByKind.TryGetValue(KindKey(kind), out var cached)) return cached;
        if (_kindFilter == null && _hasLoaded && Items.Count == Total)
            return kind == null ? Total : Items.Count(item => item.Model.Kind == kind);
        return null;
    }

    private void NotifyCounts()
    {
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(AllCountText));
        OnPropertyChanged(nameof(VideoCountText));
        OnPropertyChanged(nameof(ImageCountText));
        OnPropertyChanged(nameof(LoadedSummaryText));
        OnPropertyChanged(nameof(IsLoadingMore));
        OnPropertyChanged(nameof(LoadMoreText));
    }

    /// <summary>
    /// Loads the first page only when nothing has been loaded yet; Reset clears _hasLoaded, so the
    /// next activation loads again.
    /// </summary>
    public Task ActivateAsync() => _signedIn() && !_hasLoaded ? LoadAsync(true) : Task.CompletedTask;

    /// <summary>
    /// Bumping the generation makes any running load discard its results. The filter is written to
    /// the field directly, so the KindFilter setter's reload is not triggered.
    /// </summary>
    public void Reset()
    {
        _generation++;
        IsLoading = false;
        _kindFilter = null;
        OnPropertyChanged(nameof(KindFilter));
        OnPropertyChanged(nameof(IsAllFilter));
        OnPropertyChanged(nameof(IsVideoFilter));
        OnPropertyChanged(nameof(IsImageFilter));
        Items.Clear();
        _hasLoaded = false;
        _page = 0;
        Total = 0;
        ErrorText = string.Empty;
        _totalByKind.Clear();
        NotifyCounts();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasMore));
        OnPropertyChanged(nameof(ShowInitialLoading));
    }

    public async Task LoadAsync(bool reset)
    {
        // Only one load runs at a time; a call made while loading just returns.
        if (!_signedIn() || IsLoading) return;
        IsLoading = true;
        ErrorText = string.Empty;
        // Captured before the first await; each state write after an await compares it with the
        // current generation.
        var generation = _generation;
        try
        {
            var page = reset ? 1 : _page + 1;
            var fetched = await _api.ListGalleryAsync(page, PageSize, _kindFilter);
            if (generation != _generation) return;
            // Items are cleared only once the new page has arrived, so the old list stays visible
            // during a refresh.
            if (reset) Items.Clear();
            var incoming = fetched.Items.Select(model => new CreativeGalleryItem(model)).ToList();
            foreach (var item in incoming)
            {
                // Poster URIs are resolved for every kind but loaded only for video cards; image
                // covers come from LoadImagePreviewsAsync.
                if (item.Model.PosterUrl.Length > 0)
                    item.PosterUri = _api.ResolveResultUrl(item.Model.PosterUrl);
                Items.Add(item);
                // Not awaited, so posters load in parallel without holding up the list. Each
                // result is set on its item whenever it completes.
                if (item.IsVideo && item.PosterUri != null) _ = LoadPosterAsync(item);
            }
            _page = page;
            // An empty follow-up page caps Total at what is loaded, which turns HasMore off. For
            // example, if the server reported 45 but the page after 40 items returns nothing,
            // Total becomes 40.
            Total = reset || incoming.Count > 0 ? fetched.Total : Items.Count;
            _hasLoaded = true;
            _totalByKind[KindKey(_kindFilter)] = Total;
            NotifyCounts();
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasMore));
            LoadMoreCommand.RaiseCanExecuteChanged();
            // Awaited inside the try, so IsLoading and the disabled LoadMore last until every
            // image preview has finished or failed.
            await LoadImagePreviewsAsync(incoming);
        }
        catch (System.Exception e) { if (generation == _generation) ErrorText = e.Message; }
        finally { if (generation == _generation) IsLoading = false; }
    }

    /// <summary>
    /// Runs without cancellation, so a poster still lands on its item after the list is reset.
    /// </summary>
    private static async Task LoadPosterAsync(CreativeGalleryItem item)
    {
        if (item.PosterUri is { } uri)
            item.PosterImage = await VideoPosterLoader.LoadAsync(uri, CancellationToken.None, 480);
    }

    private async Task LoadImagePreviewsAsync(System.Collections.Generic.IReadOnlyList<CreativeGalleryItem> items)
    {
        // Each card resolves its preview URL and loads its bitmap. One failed image must
        // not leave the remaining images stuck on their local blank placeholder.
        await Task.WhenAll(items.Where(item => item.IsImage).Select(async item =>
        {
            try
            {
                var preview = await _api.GetGalleryPreviewUrlAsync(item.Source, item.Id);
                var uri = _api.ResolveResultUrl(preview.Url);
                item.PreviewUri = uri;
                // The size is decoded before the bitmap loads, so the card takes its final shape
                // first; a null result keeps the default ratio.
                if (await _coverDecoder.DecodeAsync(uri) is { } dimensions)
                    item.CoverAspectRatio = CreativeGalleryItem.CoverAspectRatioFor(dimensions.PixelWidth, dimensions.PixelHeight);
                item.CoverImage = await VideoPosterLoader.LoadAsync(uri, CancellationToken.None, 480);
            }
            catch (System.Exception) { }
        }));
    }

    /// <summary>
    /// Asks the server for a fresh preview URL on every use instead of reusing PreviewUri, then
    /// raises the event that matches the item's kind. A failure is reported through ErrorText.
    /// </summary>
    private async Task PreviewAsync(CreativeGalleryItem? item)
    {
        if (item == null) return;
        try
        {
            var result = await _api.GetGalleryPreviewUrlAsync(item.Source, item.Id);
            var uri = _api.ResolveResultUrl(result.Url);
            if (item.IsVideo)
                VideoPreviewRequested?.Invoke(uri, item.Title);
            else
                ImagePreviewRequested?.Invoke(uri, item.Title);
        }
        catch (System.Exception e) { ErrorText = e.Message; }
    }
}
