/*
 * A product record whose price is held in integer cents.
 */
namespace Calnolin.Client.Services;

public sealed class LocalProduct
{
    public long Id { get; init; }
    public long AccountId { get; init; }
    public string Sku { get; init; } = "";
    public string Name { get; init; } = "";
    public long PriceCents { get; init; }
    /// <summary>
    /// For example, 1999 cents gives 19.99.
    /// </summary>
    public double Price => PriceCents / 100.0;
    public int Stock { get; init; }
    public string Category { get; init; } = "";
    public string AttributesJson { get; init; } = "{}";
}
