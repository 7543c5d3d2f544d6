/*
 * Chooses which browser provider to create from a mode string and availability hints, and locates
 * a locally installed Edge or Chrome executable. The options carry factory delegates, so only the
 * chosen provider is constructed, and Create consults PrefersExtension only in auto mode.
 */
using System.IO;

namespace Calnolin.Client.Services;

/// <summary>显式配置和自动回退共用的浏览器 provider 工厂。</summary>
public sealed class BrowserProviderOptions
{
    public string? PairToken { get; init; }
    public Func<bool>? ExtensionReachable { get; init; }
    /// <summary>
    /// Defaults to true, so auto mode reaches WorkBuddy only when the caller marks CDP as
    /// unavailable.
    /// </summary>
    public bool CdpAvailable { get; init; } = true;
    public bool WorkBuddyAvailable { get; init; }

    /// <summary>分别延迟创建候选 provider，避免自动模式启动尚未选中的 Chromium/browser-mcp。</summary>
    public Func<IBrowserProvider> CreateExtension { get; init; } = () => new ExtensionBrowserProvider();
    public Func<IBrowserProvider> CreateCdp { get; init; } = () => new CdpBrowserProvider();
    public Func<IBrowserProvider> CreateWorkBuddy { get; init; } = () => new BrowserMcpClient();
}

public static class BrowserProviderSelector
{
    public static IBrowserProvider Create(string mode, BrowserProviderOptions options)
    {
        // Null means auto, and matching ignores case and surrounding spaces, so " CDP " selects
        // the CDP provider.
        var normalized = (mode ?? "auto").Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "extension": return options.CreateExtension();
            case "cdp": return options.CreateCdp();
            case "workbuddy": return options.CreateWorkBuddy();
            case "auto":
                if (PrefersExtension(options))
                {
                    return options.CreateExtension();
                }
                // 扩展未就绪时优先回退单客户端 CDP，并保留后备端创建到自动模式。
                if (options.CdpAvailable) return options.CreateCdp();
                if (options.WorkBuddyAvailable) return options.CreateWorkBuddy();
                // CDP is still returned as the last resort, even when it is flagged unavailable.
                return options.CreateCdp();
            default:
                // Unrecognized modes, such as chrome, fall back to CDP instead of failing.
                return options.CreateCdp();
        }
    }

    /// <summary>pair_token 是最强的显式意图；失败时的后备端只能由调用方继续显式创建。</summary>
    public static bool PrefersExtension(BrowserProviderOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.PairToken))
        {
            return true;
        }
        try
        {
            // A null probe counts as unreachable, and a probe that throws is treated the same way,
            // so a failing check never stops provider selection.
            return options.ExtensionReachable?.Invoke() == true;
        }
        catch
        {
            return false;
        }
    }

    public static string? FindBrowserExecutable()
    {
        var configured = Environment.GetEnvironmentVariable("CALNOLIN_BROWSER_EXE");
        // The configured path is used only if that file exists; otherwise the standard install
        // locations are tried.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
        {
            return configured;
        }
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe")
        };
        // Returns the first candidate that exists, in the order listed (Edge before Chrome), or
        // null when none is found.
        return candidates.FirstOrDefault(File.Exists);
    }
}
