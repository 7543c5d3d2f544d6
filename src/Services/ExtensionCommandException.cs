/*
 * Carries a stable error code alongside the message; a null, empty or whitespace code becomes
 * "execution_failed".
 */
namespace Calnolin.Client.Services;

/// <summary>
/// 远端命令执行失败：Code 是服务器允许的稳定码（allowed_command_error_codes），
/// 消息仅是人话，不参与服务器校验。
/// </summary>
public sealed class ExtensionCommandException : InvalidOperationException
{
    public ExtensionCommandException(string code, string message) : base(message) => Code = string.IsNullOrWhiteSpace(code) ? "execution_failed" : code;

    public string Code { get; }
}
