/*
 * A plain mutable key/value string pair, both defaulting to empty.
 */
namespace Calnolin.Client.Views;

/// <summary>属性行（键 / 值）。</summary>
public sealed class AttrRow
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
