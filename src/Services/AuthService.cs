/*
 * Signs users in against the auth endpoints and keeps the resulting tokens. Login, refresh and
 * password change each post JSON and hand the response to ReadTokenAsync. That method returns the
 * nested TokenPair or throws an AuthRequestException with a readable message. RestoreAsync joins
 * AuthService to a TokenStore at startup. TokenStore holds the pair under a lock and mirrors it to
 * a DPAPI-encrypted file.
 */
using System.Net;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Calnolin.Client.Services;

public sealed record TokenPair(
    [property: System.Text.Json.Serialization.JsonPropertyName("access_token")] string AccessToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("refresh_token")] string RefreshToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("user_id")] ulong UserId,
    [property: System.Text.Json.Serialization.JsonPropertyName("account_id")] ulong AccountId,
    [property: System.Text.Json.Serialization.JsonPropertyName("role")] string Role);

public sealed class AuthService
{
    private readonly HttpClient _http;

    /// <summary>
    /// The trailing slash is normalised so relative paths such as "auth/login" append to the base
    /// path instead of replacing its last segment.
    /// </summary>
    public AuthService(string baseUrl) => _http = new HttpClient
    {
        BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(15),
    };

    public async Task<TokenPair> LoginAsync(string email, string password, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync("auth/login", new { email, password }, cancellationToken);
        return await ReadTokenAsync(response, cancellationToken);
    }

    public async Task<TokenPair> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync("auth/refresh", new { refresh_token = refreshToken }, cancellationToken);
        return await ReadTokenAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns true when the store holds a usable token afterwards. A token within a minute of
    /// expiry triggers one refresh, and the new pair replaces the stored one.
    /// </summary>
    public async Task<bool> RestoreAsync(TokenStore tokens, CancellationToken cancellationToken)
    {
        var current = tokens.Current;
        if (current is null) return false;
        if (!tokens.IsExpired(DateTimeOffset.UtcNow)) return true;
        // 远程未经 TLS 的 base URL 可能被篡改，不允许以已保存 refresh token 交换新凭据。
        if (!EndpointPolicy.Allows(_http.BaseAddress, "https", "http") || string.IsNullOrWhiteSpace(current.RefreshToken)) return false;
        // A 400, 401 or 403 on refresh means the refresh token was refused, so the store is
        // cleared. Any other failure, such as a timeout, returns false but keeps the saved pair.
        try { tokens.Set(await RefreshAsync(current.RefreshToken, cancellationToken)); return true; }
        catch (AuthRequestException exception) when (exception.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) { tokens.Clear(); return false; }
        catch { return false; }
    }

    public async Task<TokenPair> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync("auth/password", new { current_password = currentPassword, new_password = newPassword }, cancellationToken);
        return await ReadTokenAsync(response, cancellationToken);
    }

    /// <summary>
    /// The body is read before the status check so error responses can become messages. A non-JSON
    /// success body makes JsonDocument.Parse throw.
    /// </summary>
    private static async Task<TokenPair> ReadTokenAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new AuthRequestException(ReadError(content), response.StatusCode);
        using var document = JsonDocument.Parse(content);
        // A missing "token" property or a JSON null there throws InvalidOperationException.
        return document.RootElement.TryGetProperty("token", out var token)
            ? JsonSerializer.Deserialize<TokenPair>(token) ?? throw new InvalidOperationException("token 解析失败")
            : throw new InvalidOperationException("服务端未返回 token");
    }

    /// <summary>
    /// Known server codes map to fixed texts. Unknown codes fall back to the server's "message",
    /// then to a generic text, which is also used when the body is not JSON.
    /// </summary>
    private static string ReadError(string content)
    {
        try
        {
            using var document = JsonDocument.Parse(content);
            if (document.RootElement.TryGetProperty("code", out var code))
            {
                var message = code.GetString() switch
                {
                    "WEAK_PASSWORD" => "新密码至少 8 个字符",
                    "SAME_PASSWORD" => "新密码不能与当前密码相同",
                    "INVALID_CREDENTIALS" => "邮箱或密码不正确",
                    "ACCOUNT_DISABLED" => "账号已被停用，请联系管理员",
                    "TOO_MANY_ATTEMPTS" => "尝试次数过多，请稍后再试",
                    _ => null,
                };
                if (!string.IsNullOrWhiteSpace(message)) return message;
            }
            return document.RootElement.TryGetProperty("message", out var messageElement) && !string.IsNullOrWhiteSpace(messageElement.GetString()) ? messageElement.GetString()! : "登录失败";
        }
        catch (JsonException) { return "登录失败"; }
    }
}

/// <summary>
/// Keeps the HTTP status so RestoreAsync can tell refused credentials from other failures.
/// </summary>
public sealed class AuthRequestException(string message, HttpStatusCode statusCode) : InvalidOperationException(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

public sealed class TokenStore
{
    private readonly string? _path;
    private TokenPair? _current;
    private readonly object _sync = new();
    public TokenStore(string? persistencePath = null)
    {
        // A null or blank path makes the store memory-only: Load, Persist and Clear skip the file.
        _path = string.IsNullOrWhiteSpace(persistencePath) ? null : persistencePath;
        Load();
    }

    // 令牌只保存在当前 Windows 用户范围内。
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calnolin", "tokens.dat");

    public TokenPair? Current { get { lock (_sync) return _current; } }
    public void Set(TokenPair pair) { lock (_sync) { _current = pair; Persist(pair); } }
    /// <summary>
    /// Deletion errors are swallowed, so memory is cleared even if the file remains and is reloaded
    /// on the next start.
    /// </summary>
    public void Clear() { lock (_sync) { _current = null; if (_path is not null) try { if (File.Exists(_path)) File.Delete(_path); } catch { } } }
    /// <summary>
    /// Counts a token as expired one minute early. With ExpiresAt 10:00:30 and now 09:59:45, the
    /// cutoff is 10:00:45, so it is expired. No token also counts as expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => Current is not { } pair || pair.ExpiresAt <= now.AddMinutes(1);

    private void Load()
    {
        if (_path is null || !File.Exists(_path)) return;
        try
        {
            // Corrupt data, data of another user, or malformed JSON leaves no current token
            // instead of throwing from the constructor.
            var data = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            _current = JsonSerializer.Deserialize<TokenPair>(data);
        }
        catch { _current = null; }
    }

    private void Persist(TokenPair pair)
    {
        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Write failures are ignored, so Set still updates memory when the file cannot be
            // written.
            var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(pair), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_path, data);
        }
        catch { }
    }
}
