/*
 * Shows the creative chat for a CreativeViewModel and carries out the UI work that its Chat object
 * requests through events: picking a product image, previewing video, choosing a save path and
 * confirming sharing. The handlers for those events and for Chat.Messages are attached to one view
 * model at a time, recorded in _subscribedVm. They are attached on load or on a DataContext change
 * while loaded, and removed on unload or before switching. New messages scroll to the end only
 * while the view stays within 40 units of the bottom.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Calnolin.Client.Common;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>创作对话面板：DataContext 为 CreativeViewModel，消息由 Chat.Messages 驱动，
/// 选图/预览/保存/分享请求经 Chat 的事件回调到本视图。</summary>
public partial class CreativeChatPanel : UserControl
{
    /// <summary>
    /// The instance the handlers are attached to. After a DataContext change it can differ from Vm,
    /// so Unsubscribe detaches from this one.
    /// </summary>
    private CreativeViewModel? _subscribedVm;

    private CreativeViewModel? Vm => DataContext as CreativeViewModel;

    /// <summary>
    /// Null whenever no handlers are attached.
    /// </summary>
    internal CreativeViewModel? SubscribedViewModel => _subscribedVm;

    private bool _stickToBottom = true;

    public CreativeChatPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the old view model first, because Vm already returns the new one.
        Unsubscribe();
        _stickToBottom = true;
        if (IsLoaded) Subscribe();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Subscribe();
        ScrollToEnd();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => Unsubscribe();

    private void Subscribe()
    {
        // Returns early when already subscribed, so a repeated Loaded event or a DataContext
        // change while loaded does not attach the handlers twice.
        if (_subscribedVm != null || Vm == null) return;
        _subscribedVm = Vm;
        _subscribedVm.Chat.PickImageRequested += OnPickImage;
        _subscribedVm.Chat.VideoPreviewRequested += OnVideoPreview;
        _subscribedVm.Chat.SaveRequested += OnChatSave;
        _subscribedVm.Chat.ShareRequested += OnChatShare;
        _subscribedVm.Chat.Messages.CollectionChanged += OnMessagesChanged;
    }

    private void Unsubscribe()
    {
        var vm = _subscribedVm;
        if (vm == null) return;
        // Cleared before detaching; the local copy keeps the reference needed for the removals.
        _subscribedVm = null;
        vm.Chat.PickImageRequested -= OnPickImage;
        vm.Chat.VideoPreviewRequested -= OnVideoPreview;
        vm.Chat.SaveRequested -= OnChatSave;
        vm.Chat.ShareRequested -= OnChatShare;
        vm.Chat.Messages.CollectionChanged -= OnMessagesChanged;
    }

    private void ScrollToEnd()
    {
        MessageScroller.ScrollToEnd();
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Queued through the dispatcher, so the scroll runs after the collection change has been
        // handled.
        if (_stickToBottom)
            Dispatcher.BeginInvoke(new Action(ScrollToEnd));
    }

    // 内容增高触发的回滚保持粘附；用户主动滚动则按是否在底部更新粘附状态
    private void OnMessagesScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.ExtentHeightChange > 0)
        {
            if (_stickToBottom && sender is ScrollViewer sv) sv.ScrollToEnd();
            return;
        }
        // Uses a 40-unit tolerance. For example, with extent 800 and viewport 300, an offset of
        // 460 gives 760 >= 760 and keeps following.
        _stickToBottom = e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 40;
    }

    private void OnVideoPreview(Uri uri, string title)
    {
        // Owned by the hosting window, and shown modally until the preview closes.
        var win = new MediaPreviewWindow(title, uri) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    private void OnPickImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择产品图（不超过 10 MB）",
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.webp",
        };
        // Cancelling leaves the chat unchanged; only the chosen path is passed to AcceptImage.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        Vm?.Chat.AcceptImage(dialog.FileName);
    }

    private async void OnChatSave(CreativeJobItem item)
    {
        var vm = Vm;
        // Captured before the dialog opens, so the save goes to the view model that was current
        // when the request arrived.
        if (vm == null) return;
        var dialog = new SaveFileDialog
        {
            Title = "另存为",
            FileName = $"creative-{item.Id}{(item.IsVideo ? ".mp4" : ".png")}",
            Filter = item.IsVideo ? "视频文件|*.mp4" : "图片文件|*.png",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            await vm.Chat.SaveResultAsync(item, dialog.FileName);
    }

    private async void OnChatShare(CreativeChatMessage message)
    {
        // Ignored unless a view model is present and the message carries a job.
        if (Vm is not { } vm || message.Job is not { } item) return;
        // Unsharing needs no confirmation and passes consent false.
        if (item.IsShared)
        {
            await vm.Chat.ToggleShareAsync(message, consent: false);
            return;
        }
        var choice = MessageBox.Show(Window.GetWindow(this), "分享后，允许其他用户将此作品作为 AI 参考素材使用（生成同款）。确定分享到案例广场？",
            "分享到广场", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Only an explicit OK shares, with consent true; Cancel or closing the box does nothing.
        if (choice == MessageBoxResult.OK) await vm.Chat.ToggleShareAsync(message, consent: true);
    }
}
