using System.Net;

namespace Calnolin.Client.Services;

/// <summary>
/// --api 目的地策略：安全协议一律允许；本地协议（如 http/ws）仅允许
/// localhost / 127.x / [::1]；非本机地址必须使用安全协议。
/// </summary>
public static class EndpointPolicy
{
    /// <summary>
    /// 判断 uri 是否满足"安全协议 || (本地协议 && 回环地址)"。
    /// 回环地址指 localhost / ::1 / 127.0.0.0/8；
    /// 例如 http://com 返回 false（既不是 https，host 也非回环）。
    /// </summary>
    public static bool Allows(Uri uri, string secureScheme, string localScheme)
    {
        // 安全协议（例如 https）一律允许
        if (string.Equals(uri.Scheme, secureScheme, StringComparison.Ordinal))
        {
            // The comparison is ordinal and Uri.Scheme is lower-case, so callers must pass
            // lower-case scheme names.
            return true;
        }

        // 本地协议（http/ws）仅在回环地址下允许
        if (!string.Equals(uri.Scheme, localScheme, StringComparison.Ordinal))
        {
            return false;
        }

        // 回环地址：localhost、IPv6 ::1、整段 127.0.0.0/8
        var host = uri.Host;
        // Only the exact name counts; "a.localhost" falls through and is refused.
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address))
        {
            return true;
        }

        // Any other host over the local scheme is refused, including LAN addresses such as
        // 192.168.x.x.
        return false;
    }
}
