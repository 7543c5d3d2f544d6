/*
 * Switches the outbound call page between a two-column and a stacked layout as its width changes,
 * and shows a file picker when the view model raises ImportFileRequested. The handler is attached
 * only while the view is loaded. _subscribedVm records which view model holds it, so a DataContext
 * change or an unload detaches it from the old view model before a new one is attached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>
/// 外呼页视图：宽度足够时为「导入卡片 + 看板」两列并排；
/// 宽度不足时退化为「导入卡片顶栏 + 横向舒展的看板」单列布局。
///
/// 代码后置只做视图专属交互：响应视图模型的「请求打开文件」事件后弹系统文件选择框。
/// </summary>
public partial class OutboundCallView : UserControl
{
    /// <summary>两列布局所需的最小总宽，低于它回退单列并顶栏放置。</summary>
    public const double TwoColumnMinWidth = 700;

    /// <summary>
    /// The view model that currently holds OnImportFile; null when nothing is subscribed.
    /// </summary>
    private OutboundCallViewModel? _subscribedVm;

    private OutboundCallViewModel? Vm => DataContext as OutboundCallViewModel;

    public OutboundCallView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        LayoutGrid.SizeChanged += OnLayoutSizeChanged;
    }

    /// <summary>按实际宽度在两列并排 / 单列顶栏两套布局间切换。</summary>
    private void OnLayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Example: at 650 px the layout is compact, so the left column becomes star, the gap and
        // right columns become 0, and the board moves to row 1, column 0 with a 16 px top margin.
        // At 900 px the columns are 400, 16 and star, and the board sits in row 0, column 2.
        bool compact = LayoutGrid.ActualWidth < TwoColumnMinWidth;
        LeftColumn.Width = compact ? new GridLength(1, GridUnitType.Star) : new GridLength(400);
        GapColumn.Width = compact ? new GridLength(0) : new GridLength(16);
        RightColumn.Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetRow(BoardPanel, compact ? 1 : 0);
        Grid.SetColumn(BoardPanel, compact ? 0 : 2);
        BoardPanel.Margin = compact ? new Thickness(0, 16, 0, 0) : new Thickness(0);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        Unsubscribe();
        // Re-subscribes only when already loaded; otherwise OnLoaded does it.
        if (IsLoaded) Subscribe();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Subscribe();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Unsubscribe();
    }

    private void Subscribe()
    {
        // Prevents a second subscription when Loaded fires again while the handler is still
        // attached.
        if (_subscribedVm is not null || Vm is not { } vm) return;
        _subscribedVm = vm;
        vm.ImportFileRequested += OnImportFile;
    }

    private void Unsubscribe()
    {
        if (_subscribedVm is not { } vm) return;
        _subscribedVm = null;
        vm.ImportFileRequested -= OnImportFile;
    }

    /// <summary>弹系统文件选择框：选中的文件交给视图模型读内容并入库。</summary>
    private async void OnImportFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择号码文件（每行一个号码，支持逗号 / 分号 / 空格分隔）",
            Filter = "号码文件|*.csv;*.txt|所有文件|*.*",
            Multiselect = false,
        };
        // Cancelling the dialog does nothing; only the single chosen path is passed to
        // ImportFileAsync.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true && Vm is { } vm)
            await vm.ImportFileAsync(dialog.FileName);
    }
}
