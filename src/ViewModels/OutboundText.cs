/*
 * Each method is a pure string switch with no shared state: known codes map to fixed text, and
 * unknown codes fall back to the raw code or a prefixed form.
 */
namespace Calnolin.Client.ViewModels;

/// <summary>
/// Outbound-call job presentation text for the operator console.
/// </summary>
public static class OutboundText
{
    /// <summary>
    /// Unrecognised statuses are returned unchanged.
    /// </summary>
    public static string StatusText(string status) => status switch
    {
        "queued" => "排队中",
        "dialing" => "拨号中",
        "active" => "通话中",
        "completed" => "已完成",
        "failed" => "呼叫失败",
        "cancelled" => "已取消",
        _ => status,
    };

    public static string DescribeFailure(string? reason)
    {
        // Null, empty or whitespace-only reasons get a generic retry message before the switch
        // runs.
        if (string.IsNullOrWhiteSpace(reason))
            return "呼叫失败，请稍后重试";
        return reason switch
        {
            "device_offline" => "设备已离线，呼叫未能拨出",
            "send_dial_failed" => "拨号指令下发失败，请检查设备连接",
            "dial_timeout" => "拨号超时，对方未接听",
            "claim_failed" => "抢占空闲设备失败，请稍后重试",
            "lease_lost" => "设备连接中断，通话已终止",
            "dial_busy" => "对方忙线中",
            "dial_no_answer" => "对方未接听",
            "dial_rejected" => "对方拒接了来电",
            "dial_invalid_number" => "号码无法拨通，请检查号码",
            _ when reason.StartsWith("dial_") => "拨号失败（" + reason[5..] + "）",
            _ when reason.StartsWith("device_") => "设备异常（" + reason[7..] + "）",
            _ => "呼叫失败：" + reason,
        };
    }

    public static string DescribeInvalidReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            return "号码不符合要求";
        // Synonymous codes share one text, and any unknown reason is shown verbatim.
        return reason switch
        {
            "invalid_format" or "invalid_number" or "invalid_phone" => "号码格式不正确",
            "duplicate" or "duplicated" => "重复号码",
            "blocked" or "dnc" => "号码在勿扰名单中",
            _ => reason,
        };
    }
}
