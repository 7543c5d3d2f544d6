/*
 * Code-behind for the product list page; it forwards UI events to the ProductViewModel taken from
 * DataContext. Handlers that need the view model do nothing when DataContext is something else.
 * The page loads the data when it is loaded, asks for the next page when scrolled near the bottom,
 * and imports dropped CSV files one by one. It opens modal edit and import windows and asks for
 * confirmation before deleting. IsDropTargeted is toggled during a drag so the XAML can bind to
 * it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calnolin.Client.Common;
using Calnolin.Client.Services;
using Calnolin.Client.ViewModels;
using System.Runtime.CompilerServices;

namespace Calnolin.Client.Views;

/// <summary>产品库页面：搜索栏 + 产品列表 + CSV 导入，分页加载。</summary>
public partial class ProductView : UserControl
{
    /// <summary>
    /// Defaults to false; set to true only while a drag holding at least one .csv path is over the
    /// page.
    /// </summary>
    public static readonly DependencyProperty IsDropTargetedProperty =
        DependencyProperty.Register(nameof(IsDropTargeted), typeof(bool), typeof(ProductView),
            new PropertyMetadata(false));

    public bool IsDropTargeted
    {
        get => (bool)GetValue(IsDropTargetedProperty);
        set => SetValue(IsDropTargetedProperty, value);
    }

    /// <summary>
    /// Null when DataContext is not a ProductViewModel.
    /// </summary>
    private ProductViewModel? Vm => DataContext as ProductViewModel;

    public ProductView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Exceptions are reported through AsyncGuard rather than escaping the async void handler.
        try { if (Vm is { } vm) await vm.LoadAllAsync(); }
        catch (Exception ex) { AsyncGuard.Report(ex, "加载产品库"); }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Copy only if at least one path has a .csv extension, matched case-insensitively ("a.CSV"
        // counts); otherwise None.
        e.Effects = HasCsv(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
        IsDropTargeted = e.Effects == DragDropEffects.Copy;
        e.Handled = true;
    }

    private void OnDragLeave(object sender, DragEventArgs e) => IsDropTargeted = false;

    /// <summary>
    /// FileDrop data that is not a string array is treated as empty.
    /// </summary>
    private static bool HasCsv(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) &&
        ((data.GetData(DataFormats.FileDrop) as string[]) ?? Array.Empty<string>()).Any(IsCsv);

    private static bool IsCsv(string path) =>
        string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase);

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Cleared first so the highlight goes away even when the method returns early.
        IsDropTargeted = false;
        if (Vm is not { } vm ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] dropped) return;

        // Paths go through KnowledgeView.ExpandDirectories with IsCsv as the filter; if none
        // remain, a toast is shown instead.
        var paths = KnowledgeView.ExpandDirectories(dropped, IsCsv).ToArray();
        if (paths.Length == 0)
        {
            Toast.Show("产品库仅支持导入 CSV 表格");
            return;
        }

        try
        {
            // Files are imported one after another; the first exception stops the remaining files
            // and is reported once.
            foreach (var path in paths)
                await vm.ImportTableAsync(path);
        }
        catch (Exception ex) { AsyncGuard.Report(ex, "导入产品表格"); }
    }

    private void OnRowClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: LocalProduct product } && Vm is { } vm)
            OpenEditor(vm, product);
    }

    private void OnSearchRowClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ProductSearchRow row } && Vm is { } vm)
            OpenEditor(vm, row.Product);
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        OpenEditor(vm, null);
    }

    /// <summary>
    /// Blocks until the dialog closes; the Owner ties the dialog to the window that hosts this
    /// page.
    /// </summary>
    private void OpenEditor(ProductViewModel vm, LocalProduct? product)
    {
        var wnd = new ProductEditWindow(vm, product)
        {
            Owner = Window.GetWindow(this),
        };
        wnd.ShowDialog();
    }

    private void OnImportClick(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        var wnd = new ImportWindow(vm)
        {
            Owner = Window.GetWindow(this),
        };
        wnd.ShowDialog();
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: LocalProduct product } || Vm is not { } vm) return;
        // Only OK deletes; Cancel or closing the box leaves the product in place.
        var choice = MessageBox.Show(
            Window.GetWindow(this),
            $"确定从产品库删除「{product.Name}」？此操作无法撤销。",
            "删除产品",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (choice == MessageBoxResult.OK)
            await vm.DeleteProductCommand.ExecuteAsync(product);
    }

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the search only when the command allows it.
        if (e.Key == Key.Enter && Vm is { SearchCommand: var cmd } && cmd.CanExecute(null))
            cmd.ExecuteAsync(null);
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) await vm.LoadAllAsync();
    }

    private async void OnCategoryChipClick(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm)
        {
            // A Tag that is not a string is passed on as null.
            var tag = (sender as FrameworkElement)?.Tag as string;
            await vm.SelectCategoryAsync(tag);
        }
    }

    /// <summary>
    /// Example: offset 900 plus viewport 500 is 1400, which reaches extent 1500 minus 100, so the
    /// next page is requested; this fires on every scroll event inside that zone.
    /// </summary>
    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // 滚动接近底部时预加载下一页
        if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 100)
            Vm?.LoadMoreAsync();
    }

    private void OnDismissError(object sender, RoutedEventArgs e)
    {
        // Setting ErrorMessage to null dismisses the error shown by the view model.
        if (Vm is { } vm) vm.ErrorMessage = null;
    }
}
