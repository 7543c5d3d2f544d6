/*
 * Data shapes for one step of a browser plan: the action chosen and whether that step ends the
 * plan.
 */
using System.Text.Json;

namespace Calnolin.Client.Services;

/// <summary>浏览器计划单步的动作节点。</summary>
public sealed class BrowserPlanAction
{
    public string Action { get; init; } = "";
    public string? Ref { get; init; }
    public string? Selector { get; init; }
    public string? Value { get; init; }
    public string? Key { get; init; }
    public string? Url { get; init; }
    public string? Reason { get; init; }
    public string? Summary { get; init; }
}

/// <summary>浏览器计划单步的结果（done=true 表示计划完成）。</summary>
public sealed class BrowserPlanResult
{
    public BrowserPlanAction Action { get; init; } = new();
    /// <summary>
    /// True only when the action name is "done", ignoring case, so "DONE" also ends the plan.
    /// </summary>
    public bool Done => string.Equals(Action.Action, "done", StringComparison.OrdinalIgnoreCase);
}
