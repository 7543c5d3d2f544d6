/*
 * Two browser abstractions: one opens a URL and reports the page reached, and the other sends a
 * named command with parameters and returns the JSON reply.
 */
using System.Text.Json;

namespace Calnolin.Client.Services;

/// <summary>
/// 浏览器提供方：打开页面并返回其地址与标题。
/// </summary>
public interface IBrowserProvider : IAsyncDisposable
{
    Task<BrowserNavigationResult> NavigateAsync(string url, CancellationToken cancellationToken);
}

/// <summary>
/// 能执行浏览器命令（tab.open、dom.html、input.setFiles …）的提供方。
/// </summary>
public interface IBrowserCommandProvider
{
    Task<JsonElement> ExecuteAsync(string method, object? parameters, CancellationToken cancellationToken);
}
