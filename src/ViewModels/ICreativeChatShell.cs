/*
 * Exposes the host's current module and sign-in state, and commands for navigation, creative mode
 * and polling.
 */
namespace Calnolin.Client.ViewModels;

/// <summary>简易创作模块需要调用的 MainViewModel 能力（导航、模式切换、轮询；可 fake）。</summary>
public interface ICreativeChatShell
{
    string CurrentModule { get; }

    bool SignedIn { get; }

    void ApplyCreativeChatMode(bool creative);

    void Navigate(string module);

    void StartCreativePolling();

    void StopCreativePolling();
}
