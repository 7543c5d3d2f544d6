/*
 * Code-behind for the knowledge base page that turns dialog, button, drag-and-drop, keyboard and
 * scroll events into calls on the KnowledgeViewModel held in DataContext, and does nothing when
 * DataContext holds another type. Data loads once the control is loaded. Stopping folder
 * monitoring and deleting a document both ask for confirmation in a message box before the command
 * runs. Dropped paths go through ExpandDirectories, which flattens folders into supported files
 * before ingestion, while IsDropTargeted reports whether a file drag is currently over the
 * control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Calnolin.Client.Common;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

public partial class KnowledgeView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Defaults to false and is set only by the drag handlers and Unloaded, so it is true exactly
    /// while a file drag hovers.
    /// </summary>
    public static readonly DependencyProperty IsDropTargetedProperty = DependencyProperty.Register(
        nameof(IsDropTargeted),
        typeof(bool),
        typeof(KnowledgeView),
        new PropertyMetadata(false));

    public bool IsDropTargeted
    {
        get => (bool)GetValue(IsDropTargetedProperty);
        set => SetValue(IsDropTargetedProperty, value);
    }

    /// <summary>
    /// Null whenever DataContext is not a KnowledgeViewModel, which turns every handler below into
    /// a no-op.
    /// </summary>
    private KnowledgeViewModel? Vm => DataContext as KnowledgeViewModel;

    public KnowledgeView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (Vm is { } vm)
            {
                await vm.LoadAllAsync();
            }
        }
        catch (Exception ex)
        {
            AsyncGuard.Report(ex, "加载知识库");
        }
    }

    /// <summary>
    /// Clears the hover flag so a drag cut short by unloading cannot leave it stuck at true.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e) => IsDropTargeted = false;

    private async void OnPickFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择要监听的知识库文件夹（递归扫描）",
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, so both cancel (false) and null count as no
        // selection; the view model is read only after the dialog closes.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true && Vm is { } vm)
        {
            await vm.SelectMonitoredFolderAsync(dialog.FolderName);
        }
    }

    private async void OnStopMonitorClick(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm)
        {
            return;
        }

        var confirmed = MessageBox.Show(
            Window.GetWindow(this),
            "停止监听后，新放入文件夹的文件将不再自动入库。",
            "停止监听",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question) == MessageBoxResult.OK;
        if (!confirmed)
        {
            return;
        }

        // Runs only after OK; Cancel or closing the box leaves monitoring untouched.
        await vm.ClearMonitoredFolderCommand.ExecuteAsync(null);
    }

    private async void OnAddFilesClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要导入知识库的文件",
            Filter = "支持的文件|*.txt;*.md;*.markdown;*.csv;*.json;*.html;*.htm;*.docx;*.pdf|所有文件|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) == true && Vm is { } vm)
        {
            await vm.IngestFilesAsync(dialog.FileNames);
        }
    }

    private async void OnDocRowClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // 行内按钮（删除等）自行处理点击,不触发预览。
        if (e.OriginalSource is DependencyObject source && source.FindAncestor<ButtonBase>() is not null)
        {
            return;
        }

        try
        {
            // The clicked row carries its document in Tag; rows whose Tag is anything else are
            // ignored.
            if (sender is FrameworkElement { Tag: Services.LocalKnowledgeDocument document } && Vm is { } vm)
            {
                await vm.OpenPreviewAsync(document.Id);
            }
        }
        catch (Exception ex)
        {
            AsyncGuard.Report(ex, "打开文档预览");
        }
    }

    private void OnPagePreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // 预览打开时 Esc 只关闭预览,并标记为已处理。
        if (e.Key == Key.Escape && Vm is { PreviewDocument: not null } vm)
        {
            vm.ClosePreview();
            // Because this is the tunnelling preview event, marking it handled also keeps Esc from
            // reaching the focused control's own KeyDown handlers.
            e.Handled = true;
        }
    }

    private void OnClosePreviewClick(object sender, RoutedEventArgs e) => Vm?.ClosePreview();

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // The delete button's Tag supplies the document, so the title in the prompt and the
        // deleted item are the same object.
        if (sender is not FrameworkElement { Tag: Services.LocalKnowledgeDocument document } || Vm is not { } vm)
        {
            return;
        }

        var confirmed = MessageBox.Show(
            Window.GetWindow(this),
            $"「{document.Title}」及其所有片段将从本地知识库删除，无法恢复。",
            "删除文档",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning) == MessageBoxResult.OK;
        if (!confirmed)
        {
            return;
        }

        await vm.DeleteDocumentCommand.ExecuteAsync(document);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted; anything else shows the no-drop cursor and clears the
        // hover flag.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        IsDropTargeted = e.Effects == DragDropEffects.Copy;
        e.Handled = true;
    }

    private void OnDragLeave(object sender, DragEventArgs e) => IsDropTargeted = false;

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Cleared first so the highlight ends even when the drop is rejected below.
        IsDropTargeted = false;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || Vm is not { } vm)
        {
            return;
        }

        // GetData may return something other than a string array; that case and an empty array
        // both end the drop quietly.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }

        try
        {
            // ToArray runs the whole folder scan here, inside the try, before the async ingest
            // starts.
            await vm.IngestFilesAsync(ExpandDirectories(paths).ToArray());
        }
        catch (Exception ex)
        {
            AsyncGuard.Report(ex, "导入");
        }
    }

    /// <summary>
    /// 拖入的文件夹只会被拖放系统报告成一个文件夹项；这里递归展开它（每个文件夹最多取 200 个文件），
    /// 再用 <paramref name="isSupported"/> 过滤掉不支持的类型。非文件夹的路径原样返回。
    /// </summary>
    internal static IEnumerable<string> ExpandDirectories(IEnumerable<string> paths, Predicate<string> isSupported)
    {
        foreach (var path in paths)
        {
            // Plain file paths, and paths that no longer exist, skip isSupported and reach the
            // caller unchanged.
            if (!Directory.Exists(path))
            {
                yield return path;
                continue;
            }

            string[] files;
            try
            {
                // The cap applies before filtering. A folder holding 500 files yields at most its
                // first 200 in enumeration order, and possibly fewer once unsupported ones are
                // removed. The list is built inside the try because a yield cannot sit in a try
                // with a catch, and a lazy enumeration would throw later, outside it. A subfolder
                // that can't be read is skipped, as FolderMonitor does, and the rest still comes in.
                files = Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).Take(200).ToArray();
            }
            catch (IOException)
            {
                // DirectoryNotFoundException derives from IOException, so a folder removed after
                // the Exists check is simply skipped.
                continue;
            }

            foreach (var file in files.Where(item => isSupported(item)))
            {
                yield return file;
            }
        }
    }

    private IEnumerable<string> ExpandDirectories(string[] paths) =>
        ExpandDirectories(paths, item => Vm?.AcceptsFile(item) ?? false);

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // 列表底部 100px 内继续滚动时预取下一页。
        if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 100)
        {
            Vm?.LoadMoreAsync();
        }
    }

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // Enter starts a search only when the command allows it, so a disabled search button
        // cannot be bypassed from the keyboard.
        if (e.Key == Key.Enter && Vm is { } vm && vm.SearchCommand.CanExecute(null))
        {
            vm.SearchCommand.ExecuteAsync(null);
        }
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm)
        {
            await vm.RefreshCommand.ExecuteAsync(null);
        }
    }
}
