/*
 * Modal dialog for importing a product CSV table through a ProductViewModel. Opening the window
 * clears the view model's previous import state. On load, it fills an editable category box with a
 * sentinel entry followed by the known categories. After a file is picked, the import runs with an
 * optional category override. While it runs, Escape, the close button and a second start are
 * ignored. Closing goes through a transition helper that may delay it.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Calnolin.Client.Common;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

/// <summary>产品表格导入弹窗：选 CSV → 导入 → 就地显示结果。</summary>
public partial class ImportWindow : Window
{
    /// <summary>「保持表格原值」哨兵：选中时不下发品类覆盖。</summary>
    private const string FollowTable = "按表格识别";

    /// <summary>
    /// The view model is shared rather than owned, so its import state is reset on every open.
    /// </summary>
    private readonly ProductViewModel _vm;
    /// <summary>
    /// Null until a file is picked; the start button stays disabled until then.
    /// </summary>
    private string? _selectedFile;
    /// <summary>
    /// True while the import is awaited. It blocks Escape, the close button and re-entry.
    /// </summary>
    private bool _importing;
    /// <summary>
    /// Passed by reference so the transition helper can update it between close attempts.
    /// </summary>
    private bool _forceClose;

    public ImportWindow(ProductViewModel vm)
    {
        InitializeComponent();
        // 每次打开以全新状态：清除上次导入残留的结果/进度，避免重开直接看到历史结果
        vm.ResetImport();
        _vm = vm;
        DataContext = vm;
        // 弹窗出现动画
        Common.ModalTransitionHelper.PlayEnter(this);
        Loaded += OnLoaded;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The sentinel goes first so that index 0 means "keep the table's values".
        CategoryCombo.Items.Add(FollowTable);
        foreach (var category in _vm.Categories)
        {
            CategoryCombo.Items.Add(category);
        }
        CategoryCombo.SelectedIndex = 0; // 保持表格原值；可编辑，可直接打新品类名
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !_importing)
        {
            Close();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // When the helper handles the close and returns true, base.OnClosing is skipped.
        if (Common.ModalTransitionHelper.TryDelayClose(this, e, ref _forceClose))
        {
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>解析品类覆盖：优先用可编辑下拉框中输入的文本（哨兵除外）；
    /// 否则用选中的已有品类。</summary>
    private string? ResolveOverride()
    {
        // Typed text wins, so " Shoes " yields "Shoes". Empty text or the sentinel falls back to
        // the selected item.
        var text = CategoryCombo.Text.Trim();
        if (text.Length > 0 && text != FollowTable)
        {
            return text;
        }

        var selected = CategoryCombo.SelectedItem as string;
        // No selection or the sentinel yields null, meaning no override is sent.
        return selected is null || selected == FollowTable ? null : selected;
    }

    private void OnPickFileClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择产品表格",
            Filter = "CSV 表格|*.csv|所有文件|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // The full path is kept for the import, while only the file name is shown.
        _selectedFile = dialog.FileName;
        FileNameText.Text = Path.GetFileName(dialog.FileName);
        StartButton.IsEnabled = true;
    }

    /// <summary>开始导入：先隐藏选择卡，由进度就地取代。</summary>
    private async void OnStartImportClick(object sender, RoutedEventArgs e)
    {
        if (_selectedFile is null || _importing)
        {
            return;
        }
        StartButton.IsEnabled = false;
        PickPanel.Visibility = Visibility.Collapsed;
        _importing = true;
        try
        {
            // The override is read once, at the moment the import starts.
            await _vm.ImportTableAsync(_selectedFile, ResolveOverride());
        }
        catch (Exception ex)
        {
            // Failures are reported rather than escaping this async void handler.
            AsyncGuard.Report(ex, "开始导入");
        }
        finally
        {
            _importing = false;
            // Re-enables the button so the same file can be imported again.
            StartButton.IsEnabled = _selectedFile is not null;
            // 既无结果也无进度：选择卡恢复显示给用户继续操作
            PickPanel.Visibility = _vm.ImportResult is not null || _vm.ImportProgress is not null
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (!_importing)
        {
            Close();
        }
    }
}
