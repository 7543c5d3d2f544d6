/*
 * Display wrappers for the outbound-call screens: they turn contact models and server state
 * strings into labels, and keep a recent batch's progress counts observable.
 */
using Calnolin.Client.Models;

namespace Calnolin.Client.ViewModels;

/// <summary>联系人下拉项。</summary>
public sealed record ContactOption(ContactItem Model)
{
    public long Id => Model.Id;
    public string Name => string.IsNullOrWhiteSpace(Model.Name) ? "未命名联系人" : Model.Name;
    public string Phone => Model.PhoneE164;
    public bool IsDnc => Model.Dnc;
    /// <summary>
    /// Do-not-disturb takes precedence: a DNC contact shows as such whatever its marketing consent.
    /// </summary>
    public string ConsentText => Model.Dnc ? "勿扰" : Model.ConsentMarketing ? "已同意营销" : "未同意营销";
}

/// <summary>导入解析预览。</summary>
public sealed record PhoneImportItem(string Raw, string Normalized, string State, string Reason)
{
    public bool IsValid => State == "valid";
    public bool IsDuplicate => State == "duplicate";
    public bool IsInvalid => State == "invalid";
    public string DisplayText => Normalized.Length > 0 ? Normalized : Raw;
    /// <summary>
    /// Any state other than "valid" or "duplicate", including unknown values, is shown as illegal.
    /// </summary>
    public string StateText => State switch { "valid" => "有效", "duplicate" => "重复", _ => "非法" };
}

/// <summary>提交被拒项。</summary>
public sealed record BatchRejectedItem(string Phone, string Reason)
{
    public string ReasonText => OutboundText.DescribeInvalidReason(Reason);
}

/// <summary>近期提交批次。</summary>
public sealed class RecentBatchItem : ObservableObject
{
    private int _jobCount;
    private int _doneCount;

    public RecentBatchItem(string batchId, DateTimeOffset createdAt, int accepted)
    {
        // The job count starts at the number of accepted items and DoneCount starts at 0.
        _jobCount = accepted;
        BatchId = batchId;
        CreatedText = createdAt.ToLocalTime().ToString("MM-dd HH:mm");
    }

    public string BatchId { get; }
    /// <summary>
    /// Ids longer than 14 characters become an ellipsis plus the last 10 characters; a 20-character
    /// id shows characters 10 to 19.
    /// </summary>
    public string ShortId => BatchId.Length > 14 ? "…" + BatchId[^10..] : BatchId;
    public string CreatedText { get; }

    /// <summary>
    /// CountText is computed from both counts, so each setter raises it as well when its value
    /// changes.
    /// </summary>
    public int JobCount { get => _jobCount; set { if (SetProperty(ref _jobCount, value)) OnPropertyChanged(nameof(CountText)); } }
    public int DoneCount { get => _doneCount; set { if (SetProperty(ref _doneCount, value)) OnPropertyChanged(nameof(CountText)); } }
    public string CountText => $"已处理 {DoneCount} / {JobCount}";
}
