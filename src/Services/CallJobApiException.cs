/*
 * Defines an exception for call-job API business errors that stores the server's error code as
 * given, with no fallback for blank values.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Calnolin.Client.Services;

/// <summary>呼叫接口业务错误，Code 沿用服务端稳定标识（target_offline 等）。</summary>
public sealed class CallJobApiException : Exception
{
    public CallJobApiException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
