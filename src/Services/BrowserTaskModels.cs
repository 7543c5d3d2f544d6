/*
 * Defines an exception that carries a stable error code, local record views of browser-task server
 * payloads, and a formatter that turns one JSON step into a short log line. Describe reads the
 * action, picks a target through Target, and shows URLs only as their host and file paths only as
 * a file name. Every user-supplied field passes through Bounded, which strips control characters,
 * trims, drops any text containing angle brackets and truncates it.
 */
using System.IO;
using System.Text.Json;

namespace Calnolin.Client.Services;

/// <summary>
/// 浏览器工具执行步骤失败时抛出。Code 沿用成功清单的稳定标识（login_required /
/// state_changed / target_not_found / out_of_bounds 等）。
/// </summary>
public sealed class BrowserStepException : InvalidOperationException
{
    public BrowserStepException(string code, string message) : base(message)
    {
        // A null, empty or whitespace code falls back to "execution_failed", so Code is never
        // blank.
        Code = string.IsNullOrWhiteSpace(code) ? "execution_failed" : code;
    }

    public string Code { get; }
}

/// <summary>服务端 browser_task.progress 载荷的本地视图。</summary>
public sealed record BrowserTaskProgress(
    string TaskId, int Step, int Total, string Message, string State);

/// <summary>browser_task.finished 载荷的本地视图。</summary>
public sealed record BrowserTaskFinished(
    string TaskId, string Goal, string Source, string State, string Message, string ResultText);

/// <summary>浏览器区展示的一条执行日志。</summary>
public sealed record BrowserLogEntry(string Time, string Step, string Text, string State);

/// <summary>服务端 browser_task.approval.requested 载荷的本地视图。</summary>
public sealed record BrowserApprovalRequest(
    string TaskId, int Step, int Total, string Action, string Description,
    string Site, string PageTitle, DateTimeOffset ExpiresAt);

/// <summary>
/// 把单步执行计划转写成浏览器区的实时执行日志文案。
/// 选择器、表单值与文件路径只能构成有界短摘要，不原样展示。
/// </summary>
public static class BrowserStepDescription
{
    private const int MaxFieldChars = 120;

    public static string Describe(JsonElement step, string pageURL)
    {
        var action = ReadString(step, "action") ?? "unknown";
        var target = Target(step);
        switch (action)
        {
            case "navigate":
                var url = ReadString(step, "url");
                var navigateHost = (url != null && Uri.TryCreate(url, UriKind.Absolute, out var navigateURL))
                    ? navigateURL.Host
                    : url ?? string.Empty;
                return $"跳转到 {Bounded(navigateHost, MaxFieldChars)}";
            case "upload":
                // GetFileName keeps only the last path segment, so directories never reach the
                // log.
                var fileName = Path.GetFileName(ReadString(step, "value") ?? string.Empty);
                return $"上传文件 {Bounded(fileName, MaxFieldChars)} 到 {target}";
            case "download":
                var downloadURL = ReadString(step, "url");
                string? downloadHost = null;
                if (downloadURL != null && Uri.TryCreate(downloadURL, UriKind.Absolute, out var parsedDownloadURL))
                {
                    downloadHost = parsedDownloadURL.Host;
                }
                var saveAs = ReadString(step, "save_as");
                // Falls back to the element target when the url is missing, not absolute, or has
                // an empty host.
                var downloadTarget = string.IsNullOrEmpty(downloadHost) ? target : downloadHost;
                return $"下载 {Bounded(downloadTarget, MaxFieldChars)}"
                    + (string.IsNullOrEmpty(saveAs) ? string.Empty : $"，保存为 {Bounded(Path.GetFileName(saveAs), MaxFieldChars)}");
            default:
                // An unrecognised action is shown using its own action string as the verb.
                var verb = action switch
                {
                    "click" => "点击",
                    "fill" => "填写",
                    "select" => "选择",
                    "press" => "按键",
                    "assert" => "校验",
                    "extract" => "读取",
                    "snapshot" => "快照",
                    "wait" => "等待",
                    _ => action,
                };
                var key = ReadString(step, "key");
                // Key names get a tighter 32-character limit than other fields.
                return $"{verb} {target}" + (string.IsNullOrEmpty(key) ? string.Empty : $"（键 {Bounded(key, 32)}）");
        }
    }

    public static string HostOf(string url)
    {
        // Returns empty for blank, relative or unparsable input, and for absolute URIs without a
        // host, such as file URIs.
        if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
        {
            return uri.Host;
        }

        return string.Empty;
    }

    public static string Bounded(string value, int limit)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Control characters are removed before trimming, so "  ab\n " becomes "ab".
        var sanitized = new string(value.Where(character => !char.IsControl(character)).ToArray()).Trim();
        // Text containing an angle bracket is dropped entirely rather than cleaned; Target reports
        // such a value as omitted content.
        if (sanitized.Contains('<') || sanitized.Contains('>'))
        {
            return string.Empty;
        }

        // The limit counts UTF-16 characters, so a 130-character value with a limit of 120 keeps
        // its first 120.
        return sanitized.Length > limit ? sanitized[..limit] : sanitized;
    }

    private static string Target(JsonElement step)
    {
        // Precedence is selector, then ref, then name, and the first non-empty field wins even
        // when Bounded empties it.
        var selector = ReadString(step, "selector");
        if (!string.IsNullOrEmpty(selector))
        {
            var safe = Bounded(selector, MaxFieldChars);
            return string.IsNullOrEmpty(safe) ? "selector（内容已省略）" : $"selector {safe}";
        }

        var reference = ReadString(step, "ref");
        if (!string.IsNullOrEmpty(reference))
        {
            var safe = Bounded(reference, MaxFieldChars);
            return string.IsNullOrEmpty(safe) ? "ref（内容已省略）" : $"ref {safe}";
        }

        var name = ReadString(step, "name");
        if (!string.IsNullOrEmpty(name))
        {
            var safe = Bounded(name, 60);
            return string.IsNullOrEmpty(safe) ? "页面元素" : $"「{safe}」";
        }

        return "页面元素";
    }

    /// <summary>
    /// Returns null when the element is not an object, or when the property is missing or not a
    /// JSON string, so numbers and booleans count as absent.
    /// </summary>
    internal static string? ReadString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
