/*
 * Keeps the shell's chat mode, page and creative polling in step with requests from the creative
 * engine's gallery and chat. The constructor subscribes to those events: generating from the
 * gallery or opening the creative chat enters creative mode on the chat page, closing leaves it,
 * and browsing opens the gallery page. Each path ends in SyncPolling, which passes page, mode,
 * sign-in state and the current _polling flag to CreativePolling.Decide, then acts on the answer.
 */
namespace Calnolin.Client.ViewModels;

/// <summary>
/// 做图 Agent 模式在壳层里的装配：主聊天区被挂起时，文字聊天、图片生成与画廊三件事
/// 必须按当前模式被路由到同一个 CreativeViewModel 的同一份画廊，不能各自为政。
/// </summary>
public sealed class CreativeChatCoordinator
{
    private readonly CreativeViewModel _creative;
    private readonly ICreativeChatShell _shell;

    /// <summary>
    /// Whether the shell was last told to start polling. It is passed to Decide and updated only
    /// when Decide asks for Start or Stop.
    /// </summary>
    private bool _polling;

    public CreativeChatCoordinator(CreativeViewModel creative, ICreativeChatShell shell)
    {
        _creative = creative;
        _shell = shell;
        creative.Gallery.GenerateRequested += OnGenerateRequested;
        creative.Chat.OpenRequested += OnOpenRequested;
        creative.Chat.CloseRequested += OnCloseRequested;
        creative.Chat.BrowseGalleryRequested += OnBrowseGalleryRequested;
    }

    /// <summary>当前模式是不是做图 Agent。</summary>
    public bool IsCreativeChat { get; private set; }

    /// <summary>按模式名切换装配。</summary>
    public void SwitchChatMode(string mode) => SetCreativeChat(mode == "creative");

    /// <summary>进入做图 Agent 并切到聊天页。</summary>
    public void EnterCreativeChat()
    {
        SetCreativeChat(true);
        // SetCreativeChat has already synced polling for the old page, so syncing again after
        // navigating lets Decide see the chat page.
        _shell.Navigate("chat");
        SyncPolling();
    }

    /// <summary>回到普通聊天。</summary>
    public void LeaveCreativeChat()
    {
        SetCreativeChat(false);
    }

    /// <summary>关掉历史页签并切到画廊页。</summary>
    public void BrowseGallery()
    {
        _creative.Chat.IsHistoryTab = false;
        _shell.Navigate("creative");
        SyncPolling();
    }

    /// <summary>退出登录时清空。</summary>
    public void ResetSession()
    {
        _creative.Reset();
        _creative.Chat.ResetSession();
        // SetCreativeChat returns early when the mode is already off and skips its own sync, so
        // the explicit SyncPolling below still runs after sign-out.
        SetCreativeChat(false);
        SyncPolling();
    }

    public void SetCreativeChat(bool creative)
    {
        // An unchanged mode skips both the shell update and the polling sync.
        if (IsCreativeChat == creative) return;
        IsCreativeChat = creative;
        _shell.ApplyCreativeChatMode(creative);
        SyncPolling();
    }

    /// <summary>按当前页面与模式决定是否开启轮询；交给 <see cref="CreativePolling.Decide"/>。</summary>
    public void SyncPolling()
    {
        // Any action other than Start or Stop leaves polling and _polling unchanged.
        switch (CreativePolling.Decide(_shell.CurrentModule, IsCreativeChat, _shell.SignedIn, _polling))
        {
            case CreativePollingAction.Start:
                _polling = true;
                _shell.StartCreativePolling();
                break;
            case CreativePollingAction.Stop:
                _polling = false;
                _shell.StopCreativePolling();
                break;
        }
    }

    private void OnGenerateRequested(CreativeGalleryItem _) => EnterCreativeChat();

    private void OnOpenRequested() => EnterCreativeChat();

    private void OnCloseRequested() => LeaveCreativeChat();

    private void OnBrowseGalleryRequested() => BrowseGallery();
}
