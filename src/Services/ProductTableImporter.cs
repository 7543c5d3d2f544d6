/*
 * Imports products for one account from a CSV file into the local library. ImportAsync decodes the
 * file, splits it into rows with ParseCsv and maps the header row to known columns. It then
 * validates each data row and writes it with UpsertProductAsync, collecting one message per
 * rejected row instead of stopping. Whether a row counts as created or updated depends on whether
 * its SKU existed just before that row was written. Progress is reported before each row and once
 * more at the end.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Calnolin.Client.Services;

/// <summary>
/// 产品表格（CSV）导入。首行是表头：名称、SKU、价格、库存、分类按表头识别（中英文皆可），
/// 其余列作为产品属性（与产品编辑窗口相同的 JSON 对象）。同一账户下 SKU 已存在的行更新那条产品。
/// 文件按 UTF-8 读取，不是合法 UTF-8 时按 GB18030（中文版 Excel 另存的 CSV）读取。
/// </summary>
public static class ProductTableImporter
{
    /// <summary>一次导入的结果。</summary>
    public sealed class Result
    {
        /// <summary>表格中的数据行数（空行不计）。</summary>
        public int Total { get; init; }
        public int Created { get; init; }
        public int Updated { get; init; }
        public int Failed { get; init; }
        /// <summary>每个失败行一条说明，如「第 3 行：价格「abc」无效」。</summary>
        public IReadOnlyList<string> Errors { get; init; } = [];
    }

    private static readonly string[] NameHeaders = ["name", "名称", "产品名称", "商品名称", "品名"];
    private static readonly string[] SkuHeaders = ["sku", "编码", "产品编码", "商品编码", "货号"];
    private static readonly string[] PriceHeaders = ["price", "价格", "售价", "单价"];
    private static readonly string[] StockHeaders = ["stock", "库存"];
    private static readonly string[] CategoryHeaders = ["category", "分类", "品类", "类别"];

    /// <param name="overrideCategory">非 null 时所有行都用这个分类，否则用表格里的分类。</param>
    /// <param name="progress">(0..1 的进度, 阶段说明)。</param>
    public static async Task<Result> ImportAsync(LocalLibraryService library, string path, long accountId, string? overrideCategory, Action<double, string> progress)
    {
        progress(0, "读取表格");
        var rows = ParseCsv(await ReadTextAsync(path));
        if (rows.Count == 0) throw new InvalidDataException("表格是空的");
        // Headers are trimmed and matched case-insensitively against the alias lists, and the
        // first matching column wins. Price, stock and category may be absent and stay at -1,
        // which reads as an empty cell.
        var header = rows[0].Select(h => h.Trim()).ToArray();
        int nameColumn = Find(header, NameHeaders), skuColumn = Find(header, SkuHeaders), priceColumn = Find(header, PriceHeaders),
            stockColumn = Find(header, StockHeaders), categoryColumn = Find(header, CategoryHeaders);
        if (nameColumn < 0 || skuColumn < 0) throw new InvalidDataException("表头缺少名称或 SKU 列");
        // These columns are kept out of attributes. An absent column's -1 never equals a real
        // column index.
        int[] knownColumns = [nameColumn, skuColumn, priceColumn, stockColumn, categoryColumn];

        // Row numbers as a spreadsheet shows them: the header is row 1.
        var records = rows.Select((cells, index) => (Cells: cells, Number: index + 1)).Skip(1)
            .Where(r => r.Cells.Any(cell => cell.Trim().Length > 0)).ToList();
        // Blank rows were dropped above, but each record keeps its spreadsheet row number, so
        // messages still point at the right line. A row of only spaces or commas counts as blank.
        int created = 0, updated = 0;
        var errors = new List<string>();
        for (int i = 0; i < records.Count; i++)
        {
            progress((double)i / records.Count, $"写入产品 {i + 1}/{records.Count}");
            var (cells, number) = records[i];
            string Cell(int column) => column >= 0 && column < cells.Length ? cells[column].Trim() : "";
            if (Cell(nameColumn).Length == 0 || Cell(skuColumn).Length == 0)
            {
                errors.Add($"第 {number} 行：缺少名称或 SKU");
                continue;
            }
            if (!TryParseMoney(Cell(priceColumn), out var priceCents))
            {
                errors.Add($"第 {number} 行：价格「{Cell(priceColumn)}」无效");
                continue;
            }
            int stockValue = 0;
            // An empty stock cell means 0. A negative or non-integer value such as 1.5 rejects the
            // row.
            if (Cell(stockColumn).Length > 0 && (!int.TryParse(Cell(stockColumn), NumberStyles.Integer, CultureInfo.InvariantCulture, out stockValue) || stockValue < 0))
            {
                errors.Add($"第 {number} 行：库存「{Cell(stockColumn)}」无效");
                continue;
            }
            var attributes = new Dictionary<string, string>();
            // Only columns under a header become attributes, so extra cells past the header are
            // ignored. If two headers share a name, the later column's value wins.
            for (int column = 0; column < header.Length; column++)
                if (!knownColumns.Contains(column) && header[column].Length > 0 && Cell(column).Length > 0)
                    attributes[header[column]] = Cell(column);

            // Checked before the upsert, so the row counts as updated only when its SKU was
            // already stored.
            bool exists = await library.ProductSkuExistsAsync(accountId, Cell(skuColumn), 0);
            await library.UpsertProductAsync(new LocalProduct
            {
                AccountId = accountId,
                Sku = Cell(skuColumn),
                Name = Cell(nameColumn),
                PriceCents = priceCents,
                Stock = stockValue,
                Category = overrideCategory ?? Cell(categoryColumn),
                AttributesJson = JsonSerializer.Serialize(attributes),
            });
            if (exists) updated++;
            else created++;
        }
        progress(1, "导入完成");
        return new Result { Total = records.Count, Created = created, Updated = updated, Failed = errors.Count, Errors = errors };
    }

    private static int Find(string[] header, string[] names) =>
        Array.FindIndex(header, h => names.Contains(h, StringComparer.OrdinalIgnoreCase));

    /// <summary>An empty cell is 0; otherwise a number not below 0, with an optional ¥ sign, rounded to cents.</summary>
    private static bool TryParseMoney(string text, out long cents)
    {
        cents = 0;
        // Strips both full-width and half-width ¥ signs and spaces from either end. "¥12.345"
        // parses as 12.345 and rounds away from zero to 1235 cents.
        var trimmed = text.Trim('¥', '￥', ' ');
        if (trimmed.Length == 0) return true;
        // NumberStyles.Number also allows a leading sign and thousands separators. "1,234.5" gives
        // 123450 cents, and "-1" parses but is then rejected.
        if (!decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || value < 0) return false;
        cents = (long)decimal.Round(value * 100, MidpointRounding.AwayFromZero);
        return true;
    }

    private static async Task<string> ReadTextAsync(string path)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        try
        {
            // A strict decoder throws on invalid bytes instead of substituting them, and that
            // exception triggers the GB18030 fallback. A leading byte order mark survives
            // decoding, so it is trimmed to keep it from spoiling the first header.
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // GB18030 can be obtained only after the code-page provider has been registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding("GB18030").GetString(bytes);
        }
    }

    /// <summary>RFC 4180: commas, quoted cells with "" for a quote, CRLF or LF line ends.</summary>
    private static List<string[]> ParseCsv(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch != '"') cell.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\r' || ch == '\n')
            {
                // A CRLF pair is consumed as one line end, so it does not produce an extra empty
                // row.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString());
                cell.Clear();
                rows.Add(row.ToArray());
                row.Clear();
            }
            else cell.Append(ch);
        }
        // Flushes a last line that has no line break. Text that ends in a break adds no further
        // row.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row.ToArray());
        }
        return rows;
    }
}
