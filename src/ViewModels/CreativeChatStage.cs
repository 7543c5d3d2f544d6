/*
 * Names the chat's steps, from idle through the choices and image to submission.
 */
namespace Calnolin.Client.ViewModels;

/// <summary>简易创作对话分镜 Chat 模块的交互阶段。</summary>
public enum CreativeChatStage
{
    Idle,
    CaseSelected,
    PickKind,
    PickGoal,
    PickStyle,
    AwaitImage,
    Confirm,
    Submitted,
}
