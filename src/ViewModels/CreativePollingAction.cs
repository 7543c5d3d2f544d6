/*
 * Names the polling command to issue: none, start or stop.
 */
namespace Calnolin.Client.ViewModels;

/// <summary>简易创作模式下应如何对统一轮询协调器发号施令（纯决策，可单测）。</summary>
public enum CreativePollingAction
{
    None,
    Start,
    Stop,
}
