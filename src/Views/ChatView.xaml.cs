/*
 * Hosts the continuation chat. BubbleTemplateSelector picks the user or assistant bubble template.
 * ChatView keeps the message list at the bottom and forwards copy, retry, quick-chip and
 * Enter-to-send actions to ChatViewModel. ChatView subscribes to the view model's Bubbles
 * collection only while it is loaded and has a ChatViewModel context; _subscribed tracks this so
 * that a DataContext change or an unload detaches the old handler. The collection and scroll
 * handlers share _stickToBottom: scrolling updates it, and new bubbles scroll the list only while
 * it is true.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calnolin.Client.Common;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>气泡模板选择器：用户消息走右侧用户模板，AI 消息走左侧 AI 模板（接续对话 Tab）。</summary>
public sealed class BubbleTemplateSelector : DataTemplateSelector
{
    public DataTemplate? UserTemplate { get; set; }
    public DataTemplate? AssistantTemplate { get; set; }

    /// <summary>
    /// Anything that is not a ChatBubble with IsUser true, including null, gets the assistant
    /// template.
    /// </summary>
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        => item is ChatBubble { IsUser: true } ? UserTemplate : AssistantTemplate;
}

/// <summary>接续对话聊天区：底部粘附自动滚动 + 气泡复制/失败重发。</summary>
public partial class ChatView : UserControl
{
    private ChatViewModel? _vm;
    /// <summary>
    /// True while OnBubblesChanged is attached to _vm.Bubbles. It prevents a double subscription
    /// and a detach when nothing is attached.
    /// </summary>
    private bool _subscribed;
    private bool _stickToBottom = true;

    public ChatView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // 加载时补订阅 + 初始落底
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // OnDataContextChanged also calls this when the view is already loaded, so this guard
        // stops a second subscription to the same collection.
        if (_subscribed || _vm == null) return;
        _subscribed = true;
        _vm.Bubbles.CollectionChanged += OnBubblesChanged;
        ScrollToEnd();
    }

    /// <summary>
    /// The ScrollViewer is found inside MessagesList's visual tree; if none exists yet, nothing
    /// scrolls.
    /// </summary>
    private void ScrollToEnd() => MessagesList.FindDescendant<ScrollViewer>()?.ScrollToEnd();

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the previous view model before switching, otherwise the old collection would
        // keep calling into this view.
        if (_subscribed && _vm != null)
        {
            _vm.Bubbles.CollectionChanged -= OnBubblesChanged;
            _subscribed = false;
        }
        _vm = e.NewValue as ChatViewModel;
        _stickToBottom = true;
        // If the view is not loaded yet, subscription waits for the real Loaded event.
        if (IsLoaded) OnLoaded(this, new RoutedEventArgs());
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed || _vm == null) return;
        _subscribed = false;
        _vm.Bubbles.CollectionChanged -= OnBubblesChanged;
    }

    private void OnBubblesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // 用户刚发送的消息强制落底；其余（流式结束等）仅在已粘附底部时跟随
        if (e.Action == NotifyCollectionChangedAction.Add && _vm?.IsSending == true)
            _stickToBottom = true;
        // When the user has scrolled away and nothing is being sent, new bubbles leave the scroll
        // position alone.
        if (!_stickToBottom) return;
        // Queued through the dispatcher, so the scroll runs after the current collection change
        // has been handled.
        Dispatcher.BeginInvoke(new Action(ScrollToEnd));
    }

    // 内容增高触发的回滚（LLM 流式）保持粘附；用户主动滚动则按是否在底部更新粘附状态
    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // A positive extent change means the content grew, as during streaming. It is not treated
        // as a user scroll, and the view follows only if it was already at the bottom.
        if (e.ExtentHeightChange > 0)
        {
            if (_stickToBottom && sender is ScrollViewer sv) sv.ScrollToEnd();
            return;
        }
        // Being within 40 units counts as at the bottom. For example, with extent 1000 and
        // viewport 400, an offset of 560 gives 960 >= 960 and keeps following, while 559 releases
        // it.
        _stickToBottom = e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 40;
    }

    // ---- 气泡复制 / 失败重发 ----

    private void BubbleCopy_Click(object sender, RoutedEventArgs e)
    {
        // Empty or missing content is neither copied nor announced.
        if ((sender as FrameworkElement)?.DataContext is ChatBubble bubble && !string.IsNullOrEmpty(bubble.Content))
        {
            Clipboard.SetText(bubble.Content);
            Toast.Show("已复制");
        }
    }

    private void FailedBubble_Click(object sender, MouseButtonEventArgs e)
    {
        // Only bubbles marked Failed are retried, and the bubble itself is the command parameter.
        if ((sender as FrameworkElement)?.DataContext is not ChatBubble bubble || !bubble.Failed) return;
        if (_vm?.RegenerateCommand.CanExecute(bubble) == true)
            _vm.RegenerateCommand.Execute(bubble);
    }

    // 快捷模板 chip：点击写入输入框但不发送
    private void QuickChip_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // The chip's text comes from its Tag, which must be a string.
        if (sender is not FrameworkElement { Tag: string text }) return;
        _vm.Input = text;
        InputBox.Focus();
        // Moves the caret to the end, so typing continues after the inserted text.
        InputBox.CaretIndex = InputBox.Text.Length;
    }

    private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter is left to the text box. Only plain Enter is taken over here.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || _vm == null) return;
        e.Handled = true;
        // ExecuteAsync is not awaited, so the key handler returns at once.
        if (_vm.SendCommand.CanExecute(null)) _vm.SendCommand.ExecuteAsync(null);
    }
}
