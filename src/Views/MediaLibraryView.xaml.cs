/*
 * Code-behind for the media library page that turns user actions into calls on a
 * MediaLibraryViewModel taken from the DataContext. Each handler looks the view model up at call
 * time and does nothing if the DataContext is not that type. File and folder dialogs and
 * confirmation boxes run here, and the chosen paths or asset go to view model methods or commands.
 * While files hover over the page, IsDropTargeted is true, and it is cleared on leave, drop and
 * unload. Scrolling near the bottom triggers the next page, and Enter in the search box runs the
 * search.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Calnolin.Client.Common;
using Calnolin.Client.Services;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>
/// 素材库页：监听文件夹、添加 / 拖入图片与视频、搜索、刷新与滚动加载；
/// 点击素材卡片查看详情，卡片上可删除素材。
/// </summary>
public partial class MediaLibraryView : UserControl
{
    /// <summary>
    /// Registered as a dependency property so XAML can bind or trigger on it; defaults to false.
    /// </summary>
    public static readonly DependencyProperty IsDropTargetedProperty =
        DependencyProperty.Register(nameof(IsDropTargeted), typeof(bool), typeof(MediaLibraryView),
            new PropertyMetadata(false));

    public bool IsDropTargeted
    {
        get => (bool)GetValue(IsDropTargetedProperty);
        set => SetValue(IsDropTargetedProperty, value);
    }

    /// <summary>
    /// Re-evaluated on every access, so handlers always see the current DataContext; null when it
    /// is missing or of another type.
    /// </summary>
    private MediaLibraryViewModel? Vm => DataContext as MediaLibraryViewModel;

    public MediaLibraryView()
    {
        InitializeComponent();
    }

    // ---------------- 生命周期 ----------------

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // As an async void handler it has no caller to observe failures, so load exceptions are
        // caught and passed to AsyncGuard.Report.
        try
        {
            if (Vm is { } vm) await vm.LoadAllAsync();
        }
        catch (Exception ex)
        {
            AsyncGuard.Report(ex, "加载素材库");
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Clears the drop highlight when the view unloads during a drag and no DragLeave or Drop
        // follows.
        IsDropTargeted = false;
    }

    // ---------------- 挂载管理 ----------------

    private async void OnPickFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择要监听的素材文件夹（递归扫描）",
            Multiselect = false,
        };
        // Cancelling the dialog, or having no view model, leaves the monitored folder unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true && Vm is { } vm)
            await vm.SelectMonitoredFolderAsync(dialog.FolderName);
    }

    private async void OnStopMonitorClick(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // Monitoring stops only on OK; Cancel or closing the box does nothing.
        if (MessageBox.Show(Window.GetWindow(this),
                "停止监听后，新放入文件夹的图片 / 视频将不再自动加入素材库。",
                "停止监听", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            await vm.ClearMonitoredFolderCommand.ExecuteAsync(null);
    }

    // ---------------- 添加图片 ----------------

    private async void OnAddImagesClick(object sender, RoutedEventArgs e)
    {
        // Builds one dialog entry covering the library's extensions, e.g. "*.jpg;*.jpeg;…;*.webm".
        var filter = string.Join(";", LocalMediaFiles.Extensions.Select(extension => $"*{extension}"));
        // The filter has two entries, the media extensions first and then all files; every
        // selected path goes to IngestFilesAsync in a single call.
        var dialog = new OpenFileDialog
        {
            Title = "选择要添加的图片 / 视频",
            Filter = $"图片 / 视频|{filter}|所有文件|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true && Vm is { } vm)
            await vm.IngestFilesAsync(dialog.FileNames);
    }

    // ---------------- 卡片操作 ----------------

    /// <summary>点击素材卡片 → 打开详情弹窗。</summary>
    private void OnMediaCardClick(object sender, MouseButtonEventArgs e)
    {
        // The card's Tag must hold the LocalMediaAsset. ShowDialog blocks until the detail window
        // closes, and Owner ties that window to this page's window.
        if (sender is FrameworkElement { Tag: LocalMediaAsset asset } && Vm is { } vm)
            new MediaDetailWindow(vm, asset) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // The click returns silently unless the button carries an asset in its Tag and a view
        // model is present.
        if (sender is not FrameworkElement { Tag: LocalMediaAsset asset } || Vm is not { } vm) return;
        var result = MessageBox.Show(Window.GetWindow(this),
            $"从素材库移除「{asset.Name}」？原文件不会被删除。", "删除素材",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (result == MessageBoxResult.OK)
            await vm.DeleteMediaCommand.ExecuteAsync(asset);
    }

    // ---------------- 拖入投放 ----------------

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, as Copy; any other data gets None, which also clears the
        // highlight. Handled keeps the effect chosen here.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        IsDropTargeted = e.Effects == DragDropEffects.Copy;
        e.Handled = true;
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        IsDropTargeted = false;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // The highlight is cleared first, so it disappears even when the drop is rejected or
        // ingest fails.
        IsDropTargeted = false;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || Vm is not { } vm) return;
        // If the drop data is not a string array, or the array is empty, nothing is ingested.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        try
        {
            // Dropped folders are expanded by KnowledgeView.ExpandDirectories, with vm.AcceptsFile
            // as the filter, and the result is materialized into an array before ingest.
            await vm.IngestFilesAsync(KnowledgeView.ExpandDirectories(paths, vm.AcceptsFile).ToArray());
        }
        catch (Exception ex)
        {
            AsyncGuard.Report(ex, "添加素材");
        }
    }

    // ---------------- 无限滚动 / 搜索 / 刷新 ----------------

    /// <summary>画廊滚动到底附近 → 触发下一页。</summary>
    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Fires within 200 px of the end. For example, with an extent of 3000 and a viewport of
        // 800, it fires once the offset reaches 2000. It fires on every scroll change inside that
        // zone, and the returned task is discarded.
        if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 200)
            Vm?.LoadMoreAsync();
    }

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // Enter searches only when the command can execute; the returned task is not awaited.
        if (e.Key == Key.Enter && Vm?.SearchCommand.CanExecute(null) == true)
            Vm.SearchCommand.ExecuteAsync(null);
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) await vm.RefreshCommand.ExecuteAsync(null);
    }
}
