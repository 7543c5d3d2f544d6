/*
 * Wraps a call job and its script label in display-ready properties, with the status and failure
 * wording handed to OutboundText.
 */
using Calnolin.Client.Models;

namespace Calnolin.Client.ViewModels;

public sealed record CallJobItem(CallJob Model, string ScriptLabel)
{
    public string Id => Model.Id;
    /// <summary>
    /// Only queued, dialing and active count as pending.
    /// </summary>
    public bool IsPending => Model.Status is "queued" or "dialing" or "active";
    public bool IsFailed => Model.Status == "failed";

    public string StatusKey => Model.Status;
    public string StatusText => OutboundText.StatusText(Model.Status);
    public string PhoneText => Model.Phone;
    public string ScriptText => ScriptLabel;
    /// <summary>
    /// The assigned device wins; otherwise the preferred device is shown with a prefix, or else a
    /// fixed auto-assign label.
    /// </summary>
    public string DeviceText => string.IsNullOrEmpty(Model.DeviceId)
        ? (string.IsNullOrEmpty(Model.PreferredDeviceId)
            ? "自动分配"
            : "优先 " + Model.PreferredDeviceId)
        : Model.DeviceId;
    public string CreatedText => Model.CreatedAt.ToLocalTime().ToString("MM-dd HH:mm");
    public string UpdatedText => Model.UpdatedAt.ToLocalTime().ToString("MM-dd HH:mm:ss");
    /// <summary>
    /// Empty unless the job failed, even if LastError is set.
    /// </summary>
    public string FailureText => IsFailed
        ? OutboundText.DescribeFailure(Model.LastError)
        : string.Empty;
}
