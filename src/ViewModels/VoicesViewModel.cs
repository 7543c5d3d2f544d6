/*
 * Read-only display wrappers that turn preset and custom voice models into labels, hints and flags
 * for binding, derived from status strings and the active flag.
 */
using Calnolin.Client.Models;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

public sealed record PresetItem(PresetVoice Model, bool Selected, bool IsActive)
{
    public string Id => Model.Id;
    public string Name => Model.Name;
    public string Gender => Model.Gender;
    public string Traits => Model.Traits;
    /// <summary>
    /// The separator is dropped when Gender is empty. Gender "A" with Scenes "B" gives "A · B"; an
    /// empty Gender gives "B".
    /// </summary>
    public string MetaText => Model.Gender.Length > 0 ? Model.Gender + " · " + Model.Scenes : Model.Scenes;
    public string BadgeText => IsActive ? "使用中" : "已选用";
    public bool CanSelect => !IsActive;
}

public sealed record VoiceItem(CustomVoice Model)
{
    public long Id => Model.Id;
    public string Name => Model.Name;
    public bool IsDeploying => Model.Status == "deploying";
    public bool IsReady => Model.Status == "ready";
    public bool CanToggle => IsReady;
    public string ToggleText => Model.Active ? "停用" : "启用";
    /// <summary>
    /// "ready" and any unlisted status fall through to the creation time, shown in local time.
    /// </summary>
    public string HintText => Model.Status switch
    {
        "deploying" => "审核中，完成后自动刷新",
        "rejected" => "未通过审核，换一段更清晰的录音再试",
        _ => $"创建于 {Model.CreatedAt.LocalDateTime:MM-dd HH:mm}",
    };
    /// <summary>
    /// An unlisted status is shown as its raw string.
    /// </summary>
    public string StatusText => Model.Status switch
    {
        "ready" => Model.Active ? "使用中" : "可用",
        "deploying" => "审核中…",
        "rejected" => "未通过",
        _ => Model.Status,
    };
}
