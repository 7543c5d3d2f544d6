/*
 * Code-behind for the creative center view. While the view is loaded, it attaches to the gallery's
 * preview events on the current CreativeViewModel and opens a modal MediaPreviewWindow for each
 * request. Loaded, Unloaded and DataContextChanged share the _subscribedVm field so that exactly
 * one view model is attached at a time. Click handlers pass tab, filter, share and save-as actions
 * on to the view model, and the inline PreviewPlayer is started, paused and stopped from here.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Calnolin.Client.Common;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>创作中心：视频后台生成 + 结果画廊（列表 + 缩略图预览）。
/// 画廊项的预览 / 图片预览 / 另存为事件在此接线（视频预览弹窗）；视图仅本地可见性绑定。</summary>
public partial class CreativeView : UserControl
{
    /// <summary>
    /// Holds the instance the handlers were attached to, so Unsubscribe detaches from that one even
    /// after DataContext has already changed.
    /// </summary>
    private CreativeViewModel? _subscribedVm;

    /// <summary>当前已订阅预览事件的 ViewModel。</summary>
    internal CreativeViewModel? SubscribedViewModel => _subscribedVm;

    /// <summary>
    /// Null when DataContext is not a CreativeViewModel, and every handler then returns or does
    /// nothing.
    /// </summary>
    private CreativeViewModel? Vm => DataContext as CreativeViewModel;

    public CreativeView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        SizeChanged += OnViewSizeChanged;
    }

    /// <summary>视图过窄时折叠标题图标。</summary>
    private void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The icon is visible at a width of 300 and collapsed at 299.
        HeroIconTile.Visibility = ActualWidth < 300 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old view model is detached first. Resubscribing only while loaded avoids attaching
        // to an unloaded view, and OnLoaded covers the not-yet-loaded case.
        Unsubscribe();
        if (IsLoaded)
        {
            Subscribe();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Subscribe();
        // The activation task is not awaited, so loading does not wait for the gallery.
        Vm?.Gallery.ActivateAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Unsubscribe();
        // Stops inline playback so the player does not keep running after the view leaves the
        // tree.
        PreviewPlayer.Stop();
    }

    /// <summary>订阅预览事件（幂等）。</summary>
    private void Subscribe()
    {
        // Returns early when already attached, so a caller switching view models must Unsubscribe
        // first, as OnDataContextChanged does.
        if (_subscribedVm is not null || Vm is not { } vm)
        {
            return;
        }
        _subscribedVm = vm;
        vm.Gallery.VideoPreviewRequested += OnVideoPreview;
        vm.Gallery.ImagePreviewRequested += OnImagePreview;
    }

    private void Unsubscribe()
    {
        if (_subscribedVm is not { } vm)
        {
            return;
        }
        _subscribedVm = null;
        vm.Gallery.VideoPreviewRequested -= OnVideoPreview;
        vm.Gallery.ImagePreviewRequested -= OnImagePreview;
    }

    /// <summary>会话 / 历史 子 tab：仅本地可见性切换。</summary>
    private void OnCreativeTabClick(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm)
        {
            // Any tag other than "history", including a missing sender, selects the session tab.
            vm.Chat.IsHistoryTab = (sender as FrameworkElement)?.Tag as string == "history";
        }
    }

    /// <summary>画廊分类筛选 Click：Tag 为 image/video = 筛选，"" = 全部。</summary>
    private void OnGalleryKindClick(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm)
        {
            return;
        }
        var tag = (sender as FrameworkElement)?.Tag as string;
        // An empty or missing Tag becomes null, which means no kind filter.
        vm.Gallery.KindFilter = string.IsNullOrEmpty(tag) ? null : tag;
    }

    private void OnVideoPreview(Uri uri, string title)
    {
        // Setting Owner ties the modal dialog to the host window, and ShowDialog blocks this
        // handler until it closes.
        var window = new MediaPreviewWindow(title, uri) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private void OnImagePreview(Uri uri, string title)
    {
        var window = MediaPreviewWindow.ForImage(title, uri);
        window.Owner = Window.GetWindow(this);
        window.ShowDialog();
    }

    /// <summary>已分享的作品取消分享；未分享时二次确认后公开到案例广场，并授权作为参考素材。</summary>
    private async void OnShareClick(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm
            || (sender as FrameworkElement)?.DataContext is not CreativeJobItem item)
        {
            return;
        }
        if (item.IsShared)
        {
            // An already shared item is unshared at once, with both flags false and no
            // confirmation.
            await vm.ShareAsync(item, false, false);
            return;
        }
        var window = Window.GetWindow(this);
        var choice = MessageBox.Show(
            window,
            "分享后，允许其他用户将此作品作为 AI 参考素材使用（生成同款）。确定分享到案例广场？",
            "分享到广场",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (choice != MessageBoxResult.OK)
        {
            return;
        }
        // Only reached after OK. Both flags are true, which covers publishing and allowing use as
        // reference material.
        await vm.ShareAsync(item, true, true);
    }

    /// <summary>预览视频就绪：MediaOpened 时播放。</summary>
    private void OnPreviewMediaOpened(object sender, RoutedEventArgs e)
    {
        // Playback starts at 100 ms rather than at zero.
        PreviewPlayer.Position = TimeSpan.FromMilliseconds(100);
        PreviewPlayer.Play();
    }

    /// <summary>播放失败：提示用户重试，或「另存为」后用系统播放器播放。</summary>
    private void OnPreviewMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // For example, an HResult of -2147467259 prints as 0x80004005. The detail text is empty
        // when no exception is attached.
        var detail = e.ErrorException is { } ex ? $"（错误码 0x{ex.HResult:X8}）" : string.Empty;
        Vm?.ReportPreviewFailure($"视频预览播放失败{detail}：请重试，或另存为后用系统播放器播放");
    }

    private void OnPlayClick(object sender, RoutedEventArgs e)
    {
        PreviewPlayer.Play();
    }

    private void OnPauseClick(object sender, RoutedEventArgs e)
    {
        PreviewPlayer.Pause();
    }

    private void OnClosePreviewClick(object sender, RoutedEventArgs e)
    {
        Vm?.ClearPreview();
    }

    /// <summary>预览区「另存为」：保存到用户选择的位置。</summary>
    private async void OnSaveAsClick(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || vm.PreviewItem is not { } item)
        {
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "另存为",
            FileName = $"creative-{item.Id}{(item.IsVideo ? ".mp4" : ".png")}",
            Filter = item.IsVideo ? "视频文件|*.mp4" : "图片文件|*.png"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            // Saves only when the dialog returns true; a false or null result skips the save.
            await vm.SaveResultAsync(item, dialog.FileName);
        }
    }
}
