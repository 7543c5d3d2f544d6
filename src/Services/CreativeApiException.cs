/*
 * Exception that carries a caller-supplied Code string alongside its message.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Calnolin.Client.Services;

namespace Calnolin.Client.Services;
public sealed class CreativeApiException(string code, string message) : Exception(message) { public string Code { get; } = code; }
