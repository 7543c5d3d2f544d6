/*
 * Keeps the current account's product list, its category list, ranked search hits and import
 * state, all loaded through LocalLibraryService. The first page is reloaded on login, on a
 * category change and after each save, delete or import. Each reload replaces Products and bumps
 * _listVersion, so a load-more page that was requested before the reload is dropped when it
 * arrives. Most library failures are caught and shown through ErrorMessage. SaveProductAsync
 * instead returns its message to the caller. Save, delete and import end by reloading and raising
 * Changed.
 */
using System.Collections.ObjectModel;
using Calnolin.Client.Services;

namespace Calnolin.Client.ViewModels;

/// <summary>
/// Pairs a search hit with its 1-based position in the hit order, which SearchAsync assigns.
/// </summary>
public sealed class ProductSearchRow(LocalProduct product, int rank)
{
    public LocalProduct Product { get; } = product;
    public int Rank { get; } = rank;
}

/// <summary>
/// An immutable snapshot. ImportTableAsync builds a new one on every importer callback, so bindings
/// see a new value each time.
/// </summary>
public sealed class ProductImportProgress(string stageText, double progress)
{
    public string StageText { get; } = stageText;
    public double Progress { get; } = progress;
}

public sealed class ProductViewModel : ObservableObject
{
    private const int PageSize = 50;

    private readonly LocalLibraryService _library;
    /// <summary>
    /// Read on every call rather than stored, so the next load after an account switch already uses
    /// the new account.
    /// </summary>
    private readonly Func<ulong> _accountId;
    /// <summary>Bumped each time the first page replaces the list; an older load-more page is dropped.</summary>
    private int _listVersion;

    public ProductViewModel(LocalLibraryService library, Func<ulong> accountId)
    {
        _library = library;
        _accountId = accountId;
        // Search can only run while IsSearchActive is true, so the SearchQuery setter has to call
        // RaiseCanExecuteChanged whenever the text changes.
        SearchCommand = new AsyncRelayCommand(SearchAsync, () => IsSearchActive);
        ClearSearchCommand = new AsyncRelayCommand(ClearSearchAsync);
        DeleteProductCommand = new AsyncRelayCommand<LocalProduct>(DeleteProductAsync);
    }

    /// <summary>产品数据发生变化（新增/改名等），需要联动刷新的外部模块。</summary>
    public event Action? Changed;

    public ObservableCollection<LocalProduct> Products { get; } = [];
    public ObservableCollection<string> Categories { get; } = [];
    public ObservableCollection<ProductSearchRow> SearchResults { get; } = [];

    public AsyncRelayCommand SearchCommand { get; }
    public AsyncRelayCommand ClearSearchCommand { get; }
    public AsyncRelayCommand<LocalProduct> DeleteProductCommand { get; }

    private string? _categoryFilter;
    public string? CategoryFilter
    {
        get => _categoryFilter;
        private set => SetProperty(ref _categoryFilter, value);
    }

    private string _searchQuery = "";
    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (SetProperty(ref _searchQuery, value))
            {
                // IsSearchActive is computed, so nothing raises its change notice unless this line
                // does.
                OnPropertyChanged(nameof(IsSearchActive));
                SearchCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsSearchActive => !string.IsNullOrWhiteSpace(SearchQuery);

    private bool _isSearching;
    public bool IsSearching
    {
        get => _isSearching;
        private set => SetProperty(ref _isSearching, value);
    }

    private bool _hasMore;
    public bool HasMore
    {
        get => _hasMore;
        private set => SetProperty(ref _hasMore, value);
    }

    private bool _isLoadingMore;
    public bool IsLoadingMore
    {
        get => _isLoadingMore;
        private set => SetProperty(ref _isLoadingMore, value);
    }

    private long _totalCount;
    public long TotalCount
    {
        get => _totalCount;
        private set => SetProperty(ref _totalCount, value);
    }

    private ProductImportProgress? _importProgress;
    /// <summary>进行中的导入进度；未在导入时为 null。</summary>
    public ProductImportProgress? ImportProgress
    {
        get => _importProgress;
        private set => SetProperty(ref _importProgress, value);
    }

    private ProductTableImporter.Result? _importResult;
    public ProductTableImporter.Result? ImportResult
    {
        get => _importResult;
        set => SetProperty(ref _importResult, value);
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>登录/切换账户后加载当前账户的产品库。</summary>
    public Task LoadAllAsync() => LoadFirstPageAsync();

    private async Task LoadFirstPageAsync()
    {
        try
        {
            long account = (long)_accountId();
            var items = await _library.ListProductsAsync(account, CategoryFilter, PageSize, 0);
            var total = await _library.CountProductsAsync(account, CategoryFilter);
            // Clearing comes after both awaits. If either query throws, the old list stays on
            // screen.
            Products.Clear();
            _listVersion++;
            foreach (var product in items) Products.Add(product);
            TotalCount = total;
            // A full page is taken to mean there may be more. With exactly 50 products, HasMore
            // becomes true; the next LoadMoreAsync gets 0 rows and then sets it false.
            HasMore = items.Count >= PageSize;

            // 分类列表反映全库情况，不随分类过滤变化。
            Categories.Clear();
            foreach (var category in await _library.ListProductCategoriesAsync(account))
                Categories.Add(category);
        }
        catch (Exception ex)
        {
            ErrorMessage = "加载失败：" + ex.Message;
        }
    }

    public async Task LoadMoreAsync()
    {
        // Stops overlapping load-more calls, and stops calls once the last short page has been
        // seen.
        if (!HasMore || IsLoadingMore) return;
        IsLoadingMore = true;
        var version = _listVersion;
        try
        {
            var page = await _library.ListProductsAsync(
                (long)_accountId(), CategoryFilter, PageSize, Products.Count);
            // If the first page was reloaded during the await, this page belongs to the old list
            // or filter and is discarded.
            if (version != _listVersion) return;
            foreach (var product in page) Products.Add(product);
            HasMore = page.Count >= PageSize;
        }
        catch (Exception ex)
        {
            ErrorMessage = "加载更多失败：" + ex.Message;
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    public async Task SelectCategoryAsync(string? category)
    {
        // Choosing the category that is already selected triggers no reload.
        if (CategoryFilter == category) return;
        CategoryFilter = category;
        await LoadFirstPageAsync();
    }

    private async Task SearchAsync()
    {
        var query = SearchQuery.Trim();
        // A whitespace-only query clears the results without calling the library.
        if (query.Length == 0)
        {
            SearchResults.Clear();
            return;
        }
        IsSearching = true;
        try
        {
            var hits = await _library.SearchProductsAsync((long)_accountId(), query, 20);
            // Cleared only after the search returns, so a failed search keeps the previous
            // results.
            SearchResults.Clear();
            int rank = 1;
            foreach (var hit in hits) SearchResults.Add(new ProductSearchRow(hit, rank++));
        }
        catch (Exception ex)
        {
            ErrorMessage = "搜索失败：" + ex.Message;
        }
        finally
        {
            IsSearching = false;
        }
    }

    private Task ClearSearchAsync()
    {
        SearchQuery = "";
        SearchResults.Clear();
        return Task.CompletedTask;
    }

    public async Task<string?> SaveProductAsync(LocalProduct product, bool isEdit)
    {
        // Returns null on success, or else a message for the user. Validation happens before any
        // library call.
        if (string.IsNullOrWhiteSpace(product.Name)) return "请填写产品名称";
        var sku = product.Sku.Trim();
        if (sku.Length == 0) return "请填写产品编码（SKU）";
        try
        {
            long account = (long)_accountId();
            // When editing, the product's own id is passed to the check so that its unchanged SKU
            // is not counted as a duplicate. A new product passes 0.
            if (await _library.ProductSkuExistsAsync(account, sku, isEdit ? product.Id : 0))
                return $"SKU「{sku}」已存在";
            // Builds a new object with trimmed text and the current account id. The caller's
            // instance is not modified here.
            var saved = new LocalProduct
            {
                Id = product.Id,
                AccountId = account,
                Sku = sku,
                Name = product.Name.Trim(),
                Category = product.Category.Trim(),
                PriceCents = product.PriceCents,
                Stock = product.Stock,
                AttributesJson = product.AttributesJson,
            };
            if (isEdit) await _library.UpdateProductAsync(saved);
            else await _library.UpsertProductAsync(saved);
        }
        catch (Exception ex)
        {
            return "保存失败：" + ex.Message;
        }
        // Runs only after a successful save, because every failure path above returns early.
        await LoadAllAsync();
        Changed?.Invoke();
        return null; // 成功
    }

    private async Task DeleteProductAsync(LocalProduct product)
    {
        if (product == null) return;
        try
        {
            await _library.DeleteProductAsync(product.Id);
            // Re-runs the active search so the deleted product disappears from the hits.
            if (IsSearchActive) await SearchAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "删除失败：" + ex.Message;
        }
        // Runs even when the delete failed, so the list always reflects the library's current
        // state.
        await LoadAllAsync();
        Changed?.Invoke();
    }

    /// <summary>导入进行中若切往其他模块后再切回来，需清空上一轮的导入痕迹。</summary>
    public void ResetImport()
    {
        ImportProgress = null;
        ImportResult = null;
    }

    public async Task ImportTableAsync(string path, string? overrideCategory = null)
    {
        // Shows a starting stage before the importer reports anything, and clears any leftover
        // result and error.
        ImportProgress = new ProductImportProgress("读取表格", 0);
        ImportResult = null;
        ErrorMessage = null;
        try
        {
            var result = await ProductTableImporter.ImportAsync(
                _library, path, (long)_accountId(), overrideCategory,
                (progress, stage) => ImportProgress = new ProductImportProgress(stage, progress));
            ImportResult = result;
            // Rows that failed are reported through ErrorMessage, while ImportResult still holds
            // the full result.
            if (result.Failed > 0)
                ErrorMessage = $"导入完成，{result.Failed} 行失败";
        }
        catch (Exception ex)
        {
            ErrorMessage = "导入失败：" + ex.Message;
        }
        finally
        {
            // Cleared whether the import succeeded or failed, so the view always leaves its
            // progress state.
            ImportProgress = null;
        }
        // The reload and Changed run after both success and failure.
        await LoadAllAsync();
        Changed?.Invoke();
    }
}
