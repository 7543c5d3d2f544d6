/*
 * Defines the two objects the creative chat panel binds to: a selectable chip, and a message whose
 * Kind tells which role it plays. Kinds are plain text, a chip picker, a confirm card, an uploaded
 * image, a case card, a running task or a finished result. Each message carries its own chip
 * collections, card inputs (product name, slogan, image), a retry snapshot, and quota and blocked
 * text. The job-related display properties read through Job with fallbacks for a missing job, so
 * the Job setter re-raises all of them.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calnolin.Client.Models;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

/// <summary>对话框里的一枚快捷选项。</summary>
public sealed class CreativeChatChip : ObservableObject
{
    public CreativeChatChip(string key, string label, bool isSelected = false)
    {
        Key = key;
        Label = label;
        // Written to the field directly, so the initial selection raises no change notification.
        _isSelected = isSelected;
    }

    public string Key { get; }

    public string Label { get; }

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>对话区里的一条消息：用户或 AI，外加画廊一枚可选作品卡。</summary>
public sealed class CreativeChatMessage : ObservableObject
{
    public CreativeChatMessage(string role, string kind, string text = "")
    {
        Role = role;
        Kind = kind;
        _text = text;
    }

    /// <summary>user / assistant。</summary>
    public string Role { get; }

    public bool IsUser => Role == "user";

    public string Kind { get; }

    private string _text;

    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }

    /// <summary>
    /// Starts true. Setting it to false freezes a card or picker so its commands and chip clicks
    /// stop acting on it.
    /// </summary>
    private bool _isActive = true;

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    private bool _showChips;

    public bool ShowChips
    {
        get => _showChips;
        set => SetProperty(ref _showChips, value);
    }

    public ObservableCollection<CreativeChatChip> KindChips { get; } = new();

    public ObservableCollection<CreativeChatChip> GoalChips { get; } = new();

    public ObservableCollection<CreativeChatChip> StyleChips { get; } = new();

    /// <summary>用户本人写下的需求原文。</summary>
    public string GoalText { get; set; } = string.Empty;

    /// <summary>作品卡背后的画廊条目。</summary>
    private CreativeGalleryItem? _case;

    public CreativeGalleryItem? Case
    {
        get => _case;
        set => SetProperty(ref _case, value);
    }

    /// <summary>对话里贴的一张本地图（参考图或素材图）。</summary>
    private string? _imagePath;

    public string? ImagePath
    {
        get => _imagePath;
        set
        {
            // HasImage is derived from the path, so it is raised only when the path actually
            // changes.
            if (SetProperty(ref _imagePath, value)) OnPropertyChanged(nameof(HasImage));
        }
    }

    /// <summary>
    /// Both null and empty paths count as no image.
    /// </summary>
    public bool HasImage => _imagePath?.Length > 0;

    private ImageSource? _imagePreview;

    public ImageSource? ImagePreview
    {
        get => _imagePreview;
        set => SetProperty(ref _imagePreview, value);
    }

    /// <summary>发起生成时写下的画种与需求，供重试使用。</summary>
    public CreativeSubmit? RetrySubmit { get; set; }

    public GalleryItem? RetryTemplate { get; set; }

    /// <summary>
    /// These flags do not raise notifications. They describe how a confirm card was built and are
    /// set once when it is created.
    /// </summary>
    public bool ShowUpload { get; set; }

    public bool IsRef { get; set; }

    public bool GoalLocked { get; set; }

    private string _productName = string.Empty;

    public string ProductName
    {
        get => _productName;
        set => SetProperty(ref _productName, value);
    }

    private string _slogan = string.Empty;

    public string Slogan
    {
        get => _slogan;
        set => SetProperty(ref _slogan, value);
    }

    /// <summary>这条消息承载的生成任务。</summary>
    private CreativeJobItem? _job;

    public CreativeJobItem? Job
    {
        get => _job;
        set
        {
            // The derived properties below are re-raised only when SetProperty reports a change,
            // so a job update reaches the view by assigning Job again.
            if (SetProperty(ref _job, value))
            {
                OnPropertyChanged(nameof(JobStatusText));
                OnPropertyChanged(nameof(JobDetailText));
                OnPropertyChanged(nameof(JobFailureText));
                OnPropertyChanged(nameof(IsPending));
                OnPropertyChanged(nameof(CanViewResult));
                OnPropertyChanged(nameof(CanShare));
                OnPropertyChanged(nameof(IsShared));
                OnPropertyChanged(nameof(ShareText));
                OnPropertyChanged(nameof(IsVideoResult));
            }
        }
    }

    /// <summary>
    /// A task bubble with no job yet reads as submitting and counts as pending. The result actions
    /// below stay false until a job is attached.
    /// </summary>
    public string JobStatusText => Job?.StatusText ?? "提交中…";

    public string JobDetailText => Job?.DetailText ?? string.Empty;

    public string JobFailureText => Job?.FailureText ?? string.Empty;

    public bool IsPending => Job?.IsPending ?? true;

    public bool CanViewResult => Job?.CanViewResult == true;

    public bool CanShare => Job?.CanShare == true;

    public bool IsShared => Job?.IsShared == true;

    public bool IsVideoResult => Job?.IsVideo == true;

    public string ShareText => Job?.ShareText ?? "分享到广场";

    private Uri? _resultUri;

    public Uri? ResultUri
    {
        get => _resultUri;
        set => SetProperty(ref _resultUri, value);
    }

    private BitmapImage? _resultImage;

    public BitmapImage? ResultImage
    {
        get => _resultImage;
        set => SetProperty(ref _resultImage, value);
    }

    private string _statusText = string.Empty;

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private bool _canRetry;

    public bool CanRetry
    {
        get => _canRetry;
        set => SetProperty(ref _canRetry, value);
    }

    /// <summary>
    /// These are not re-raised when the chip collections change, so chips are added before the
    /// message goes into the message list.
    /// </summary>
    public bool HasKindChips => KindChips.Count > 0;

    public bool HasGoalChips => GoalChips.Count > 0;

    public bool HasStyleChips => StyleChips.Count > 0;

    /// <summary>这条消息背负的额度提示。</summary>
    private string _quotaHint = string.Empty;

    public string QuotaHint
    {
        get => _quotaHint;
        set => SetProperty(ref _quotaHint, value);
    }

    private string _blockedText = string.Empty;

    public string BlockedText
    {
        get => _blockedText;
        set
        {
            if (SetProperty(ref _blockedText, value)) OnPropertyChanged(nameof(IsBlocked));
        }
    }

    /// <summary>
    /// Any non-empty blocked text marks the card as blocked. BlockedText's setter re-raises this.
    /// </summary>
    public bool IsBlocked => _blockedText.Length > 0;
}
