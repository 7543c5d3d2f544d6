/*
 * Dropdown item pairing a script with one version; ToString returns the label, so controls without
 * a template show "name · vN".
 */
namespace Calnolin.Client.ViewModels;

/// <summary>呼出脚本下拉项：脚本名 + 版本号。</summary>
public sealed record ScriptOption(long ScriptId, long VersionId, string ScriptName, int Version)
{
    public string Label => $"{ScriptName} · v{Version}";
    public override string ToString() => Label;
}
