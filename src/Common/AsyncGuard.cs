using System.Diagnostics;

namespace Calnolin.Client.Common;

/// <summary>
/// 报告 async void / 后台路径里未被处理的异常：写入调试日志并弹出错误提示。
/// </summary>
public static class AsyncGuard
{
    public static void Report(Exception ex, string context)
    {
        // A cancelled operation is the user's or the shutdown's doing, not a failure.
        if (ex is OperationCanceledException) return;
        Trace.TraceError($"{context}: {ex}");
        Toast.Show($"{context}失败：{ex.Message}", isError: true);
    }
}
