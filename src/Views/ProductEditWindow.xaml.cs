/*
 * Edits a new or existing product through plain text properties and turns them into a LocalProduct
 * that is passed to ProductViewModel.SaveProductAsync. The constructor fills those properties from
 * the given product, or leaves them blank, and turns its attribute JSON into editable rows. It
 * then makes the window its own DataContext. Only HintText and CanSave raise PropertyChanged; the
 * other fields are read back when the user saves. While a save is awaited, _saving blocks Escape,
 * Cancel and repeated saves. Closing goes through ModalTransitionHelper.TryDelayClose.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Calnolin.Client.Services;
using Calnolin.Client.ViewModels;
using System.Runtime.CompilerServices;

namespace Calnolin.Client.Views;

/// <summary>新建 / 编辑产品的对话框。</summary>
public partial class ProductEditWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Source of the category options and the save call.
    /// </summary>
    private readonly ProductViewModel _vm;
    /// <summary>
    /// Null means create mode: this drives the title, the zero Id and AccountId, the toast text and
    /// the flag passed to SaveProductAsync.
    /// </summary>
    private readonly LocalProduct? _original;
    /// <summary>
    /// Passed by reference to ModalTransitionHelper.TryDelayClose, which reads and writes it.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// True only while SaveProductAsync is awaited.
    /// </summary>
    private bool _saving;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<string> CategoryOptions { get; }

    /// <summary>自定义属性表格（名称 / 值）。</summary>
    public ObservableCollection<AttrRow> AttrRows { get; } = new();

    /// <summary>新建时 <paramref name="product"/> 为 null，编辑时带入原产品。</summary>
    public ProductEditWindow(ProductViewModel vm, LocalProduct? product)
    {
        InitializeComponent();
        _vm = vm;
        _original = product;
        // Snapshot of the view model's categories taken when the dialog opens.
        CategoryOptions = new ObservableCollection<string>(vm.Categories);
        SkuText = product?.Sku ?? "";
        NameText = product?.Name ?? "";
        Category = product?.Category ?? "";
        // The "0.##" format keeps at most two decimals with no trailing zeros: 12.50 shows as
        // "12.5" and 3 shows as "3"; the invariant culture always uses '.'.
        PriceText = product == null ? "" : product.Price.ToString("0.##", CultureInfo.InvariantCulture);
        StockText = product == null ? "" : product.Stock.ToString(CultureInfo.InvariantCulture);
        foreach (var kv in ParseAttributes(product?.AttributesJson))
            AttrRows.Add(new AttrRow { Key = kv.Key, Value = kv.Value });

        // Set after all fields are filled, so the bindings pick up the initial values even though
        // those properties do not notify.
        DataContext = this;
        Common.ModalTransitionHelper.PlayEnter(this);
        Loaded += (_, _) => NameBox.Focus();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    public string DialogTitle => _original != null ? "编辑产品" : "新建产品";
    /// <summary>
    /// Plain auto-properties: two-way bindings write into them and OnSaveClick reads them.
    /// </summary>
    public string SkuText { get; set; }
    public string NameText { get; set; }
    public string Category { get; set; }
    public string PriceText { get; set; }
    public string StockText { get; set; }

    private string _hintText = "";
    public string HintText
    {
        get => _hintText;
        private set { _hintText = value; PropertyChanged?.Invoke(this, new(nameof(HintText))); }
    }

    private bool _canSave = true;
    public bool CanSave
    {
        get => _canSave;
        private set { _canSave = value; PropertyChanged?.Invoke(this, new(nameof(CanSave))); }
    }

    /// <summary>
    /// Returns the top-level name/value pairs of a JSON object; empty input, a non-object root or
    /// malformed JSON gives an empty list. For example, {"color":"red","size":3} gives
    /// ("color","red") and ("size","3").
    /// </summary>
    private static List<KeyValuePair<string, string>> ParseAttributes(string? json)
    {
        var list = new List<KeyValuePair<string, string>>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                list.AddRange(doc.RootElement.EnumerateObject().Select(property =>
                    new KeyValuePair<string, string>(property.Name, property.Value.ToString())));
        }
        catch (System.Text.Json.JsonException) { }
        return list;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !_saving) Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // When the helper returns true, the base closing logic is skipped.
        if (Common.ModalTransitionHelper.TryDelayClose(this, e, ref _forceClose)) return;
        base.OnClosing(e);
    }

    private void OnAddAttrClick(object sender, RoutedEventArgs e) => AttrRows.Add(new AttrRow());

    private void OnDeleteAttrClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: AttrRow row }) AttrRows.Remove(row);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) { if (!_saving) Close(); }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (_saving) return;
        var name = NameText.Trim();
        var sku = SkuText.Trim();
        // Checks run in order and the first failure sets HintText and stops; CanSave is not
        // touched on these paths.
        if (name.Length == 0) { HintText = "请填写产品名称"; return; }
        if (sku.Length == 0) { HintText = "请填写产品编码（SKU）"; return; }

        if (!TryParseMoney(PriceText, out var priceCents))
        {
            HintText = "价格需为不小于 0 的数字";
            return;
        }
        // Whole numbers only in the invariant culture: "12.0" and "-1" are rejected.
        if (!int.TryParse(StockText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stock) || stock < 0)
        {
            HintText = "库存需为不小于 0 的整数";
            return;
        }
        var attrs = new Dictionary<string, string>();
        foreach (var row in AttrRows)
        {
            var key = row.Key.Trim();
            // Rows that are blank in both cells are ignored, but a row with a value and no name
            // stops the save.
            if (key.Length == 0 && row.Value.Trim().Length == 0) continue;
            if (key.Length == 0)
            {
                HintText = "属性的名称不能为空";
                return;
            }
            // Duplicate names overwrite one another, so the last row with that name wins.
            attrs[key] = row.Value.Trim();
        }

        var product = new LocalProduct
        {
            Id = _original?.Id ?? 0,
            AccountId = _original?.AccountId ?? 0,
            Sku = sku,
            Name = name,
            Category = Category.Trim(),
            PriceCents = priceCents,
            Stock = stock,
            AttributesJson = System.Text.Json.JsonSerializer.Serialize(attrs),
        };

        // Set before the await so clicks during the save are ignored; the finally block resets it
        // on every outcome.
        _saving = true;
        CanSave = false;
        try
        {
            // A null result means success; any other string is shown to the user as the reason.
            var error = await _vm.SaveProductAsync(product, _original != null);
            if (error == null)
            {
                Common.Toast.Show(_original == null ? "已创建产品" : "已保存修改");
                Close();
            }
            else
            {
                HintText = error;
            }
        }
        catch (Exception ex)
        {
            HintText = "保存失败：" + ex.Message;
        }
        finally
        {
            _saving = false;
            CanSave = true;
        }
    }

    /// <summary>将“人民币”输入解析为“分”；接受1299.99等格式。</summary>
    private static bool TryParseMoney(string text, out long cents)
    {
        // Tries the invariant culture first, then the current culture. Example: "1299.99" becomes
        // 129999 cents, and "12.345" becomes 1234.5, which rounds away from zero to 1235.
        cents = 0;
        var trimmed = text.Trim();
        if (!decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            if (!decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
                return false;
        if (value < 0) return false;
        cents = (long)decimal.Round(value * 100, MidpointRounding.AwayFromZero);
        return true;
    }
}
