// Stand-in for the browser extension that connects to the client's local bridge
// (ExtensionBrowserProvider / ExtensionConnection): it pairs (hello, challenge, HMAC) and answers the
// command methods BrowserTaskExecutor sends by fetching pages over HTTP. It renders nothing and runs no
// script: clicks, fills and key presses only check that their target is in the fetched HTML, and asserts
// that its text holds the value.
//
// Start:  dotnet run --project stubs/StandInExtension
//         with the client's CALNOLIN_BROWSER_PORT (default 17891) and CALNOLIN_BROWSER_PAIR_TOKEN (if set).
// It reconnects every half second, since the client opens the bridge only when it first needs it.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var port = int.TryParse(Environment.GetEnvironmentVariable("CALNOLIN_BROWSER_PORT"), out var p) && p is > 0 and < 65536 ? p : 17891;
var pairToken = Environment.GetEnvironmentVariable("CALNOLIN_BROWSER_PAIR_TOKEN")?.Trim();
const string ExtensionId = "stand-in-extension";
var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(20) };
var tabs = new Dictionary<long, Html>();
long currentTab = 0;

Console.WriteLine($"stand-in extension: connecting to ws://127.0.0.1:{port}/browser");
while (true)
{
    using var socket = new ClientWebSocket();
    try
    {
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/browser"), CancellationToken.None);
        Console.WriteLine("connected");
        await RunAsync(socket);
        Console.WriteLine("disconnected");
    }
    catch (Exception ex) when (ex is WebSocketException or HttpRequestException or JsonException) { }
    await Task.Delay(500);
}

async Task RunAsync(ClientWebSocket socket)
{
    var clientNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    await SendAsync(socket, string.IsNullOrEmpty(pairToken)
        ? new JsonObject { ["type"] = "hello" }
        : new JsonObject { ["type"] = "hello", ["client_nonce"] = clientNonce, ["extension_id"] = ExtensionId });
    var buffer = new byte[64 * 1024];
    while (socket.State == WebSocketState.Open)
    {
        using var message = new MemoryStream();
        WebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (received.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, received.Count);
        }
        while (!received.EndOfMessage);
        var frame = JsonNode.Parse(message.ToArray())!;
        if ((string?)frame["type"] == "challenge")
        {
            using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(pairToken!));
            var hmac = mac.ComputeHash(Encoding.UTF8.GetBytes($"{(string?)frame["nonce"]}:{clientNonce}:{ExtensionId}"));
            await SendAsync(socket, new JsonObject { ["type"] = "auth", ["hmac"] = Convert.ToBase64String(hmac) });
        }
        else if ((string?)frame["type"] == "command")
        {
            var method = (string?)frame["method"] ?? "";
            JsonObject reply;
            try
            {
                var result = await ExecuteAsync(method, frame["params"] as JsonObject ?? new JsonObject());
                reply = new JsonObject { ["ok"] = true, ["result"] = result };
            }
            catch (Exception ex)
            {
                var code = ex is CommandException command ? command.Code : "execution_failed";
                reply = new JsonObject { ["ok"] = false, ["error"] = new JsonObject { ["code"] = code, ["message"] = ex.Message } };
            }
            reply["type"] = "result";
            reply["id"] = (string?)frame["id"];
            Console.WriteLine($"{method} -> {(reply["ok"]!.GetValue<bool>() ? "ok" : reply["error"]!["code"])}");
            await SendAsync(socket, reply);
        }
    }
}

async Task<JsonObject> ExecuteAsync(string method, JsonObject args)
{
    switch (method)
    {
        case "tab.open":
        {
            var page = await FetchAsync((string?)args["url"] ?? throw new CommandException("BROWSER_STEP_INVALID", "url is required"));
            tabs[++currentTab] = page;
            return new JsonObject { ["url"] = page.Url, ["title"] = page.Title, ["tab_id"] = currentTab };
        }
        case "page.snapshot":
        {
            if (!tabs.TryGetValue(currentTab, out var page)) return new JsonObject { ["url"] = "", ["title"] = "", ["text"] = "" };
            var refs = page.Interactive().Select((e, i) => $"[e{i + 1}] {e.Tag} {e.Name}");
            return new JsonObject { ["url"] = page.Url, ["title"] = page.Title, ["text"] = string.Join("\n", refs.Prepend(Html.Text(page.Source))) };
        }
        case "dom.html":
        {
            var html = Target(args) ?? throw new CommandException("BROWSER_STEP_INVALID", "selector or ref is required");
            return new JsonObject { ["html"] = html, ["text"] = Html.Text(html) };
        }
        case "dom.click" or "dom.fill" or "dom.select" or "dom.press" or "dom.assert" or "dom.wait":
        {
            // As CdpBrowserProvider: a press without a target goes to the focused page, a wait without one only waits.
            var element = Target(args);
            if (element is null && method is not ("dom.press" or "dom.wait")) throw new CommandException("target_not_found", "selector or ref is required");
            if (method == "dom.assert" && (string?)args["value"] is { } value && !Html.Text(element!).Contains(value))
                throw new CommandException("state_changed", "the element's text does not contain " + value);
            // Nothing here changes the stored page or waits. Fills, selects and presses leave the
            // HTML as it was fetched, and dom.wait returns at once even when it has a target.
            return new JsonObject();
        }
        case "input.setFiles":
            // The listed files are downloaded and their bytes dropped; no input receives them.
            Target(args);
            foreach (var file in args["files"]?.AsArray() ?? [])
                await http.GetByteArrayAsync((string?)file?["url"]);
            return new JsonObject();
        case "download":
        {
            var url = (string?)args["url"];
            if (string.IsNullOrEmpty(url) && Target(args) is { } link)
                url = Regex.Match(link, "href\\s*=\\s*[\"']?([^\"'\\s>]+)").Groups[1].Value;
            if (string.IsNullOrEmpty(url)) throw new CommandException("BROWSER_STEP_INVALID", "download needs a url or a link");
            var uri = tabs.Count > 0 ? new Uri(new Uri(Current().Url), WebUtility.HtmlDecode(url)) : new Uri(url);
            var name = Path.GetFileName((string?)args["save_as"] ?? "");
            var path = Path.Combine(Path.GetTempPath(), name.Length > 0 ? name : "stand-in-download-" + Guid.NewGuid().ToString("N"));
            await File.WriteAllBytesAsync(path, await http.GetByteArrayAsync(uri));
            return new JsonObject { ["path"] = path };
        }
        default:
            throw new CommandException("execution_failed", "the stand-in extension does not know " + method);
    }
}

async Task<Html> FetchAsync(string url)
{
    // Unlike a browser, the page is one HTTP fetch with no scripts run, so any content a script
    // would build is missing from the source.
    using var response = await http.GetAsync(url);
    var source = await response.Content.ReadAsStringAsync();
    return new Html(response.RequestMessage?.RequestUri?.ToString() ?? url, source);
}

Html Current() => tabs.TryGetValue(currentTab, out var page) ? page : throw new CommandException("execution_failed", "no tab is open");

// The element a step names: ref "eN" is the Nth interactive element page.snapshot lists for the current tab;
// a selector is matched by its last compound part (tag, #id, .class, [attr=value]).
string? Target(JsonObject args)
{
    var reference = (string?)args["ref"];
    var selector = (string?)args["selector"];
    if (string.IsNullOrEmpty(reference) && string.IsNullOrEmpty(selector)) return null;
    var page = Current();
    if (!string.IsNullOrEmpty(reference))
        return int.TryParse(reference.TrimStart('e'), out var n) && page.Interactive().ElementAtOrDefault(n - 1).Outer is { } outer
            ? outer
            : throw new CommandException("target_not_found", "no element " + reference);
    return page.Select(selector!) ?? throw new CommandException("target_not_found", "no element matches " + selector);
}

static async Task SendAsync(ClientWebSocket socket, JsonObject frame)
    => await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

sealed class CommandException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>A fetched page and the plain HTML lookups the commands need.</summary>
sealed record Html(string Url, string Source)
{
    static readonly Regex StartTag = new(@"<([a-zA-Z][\w-]*)(\s[^>]*)?>", RegexOptions.Compiled);
    static readonly Regex Attribute = new(@"([\w:-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))");
    static readonly HashSet<string> VoidTags = new(StringComparer.OrdinalIgnoreCase) { "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "source", "wbr" };

    public string Title => WebUtility.HtmlDecode(Regex.Match(Source, @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value).Trim();

    public static string Text(string html)
    {
        var text = Regex.Replace(html, @"<(script|style)\b.*?</\1>|<!--.*?-->", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " "));
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    public IEnumerable<(string Tag, string Name, string Outer)> Interactive() =>
        StartTag.Matches(Source).Where(m => m.Groups[1].Value.ToLowerInvariant() is "a" or "button" or "input" or "select" or "textarea")
            .Select(m =>
            {
                var attrs = Attributes(m.Groups[2].Value);
                var outer = Outer(m);
                var name = new[] { "aria-label", "placeholder", "name", "value" }.Select(a => attrs.GetValueOrDefault(a)).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? Text(outer);
                return (m.Groups[1].Value.ToLowerInvariant(), name, outer);
            });

    public string? Select(string selector)
    {
        var last = selector.Split([' ', '>'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        var parts = Regex.Match(last, @"^([a-zA-Z][\w-]*)?(?:#([\w-]+))?((?:\.[\w-]+)*)(?:\[([\w:-]+)(?:=[""']?([^""'\]]*)[""']?)?\])?$");
        if (!parts.Success) return null;
        var classes = parts.Groups[3].Value.Split('.', StringSplitOptions.RemoveEmptyEntries);
        foreach (Match m in StartTag.Matches(Source))
        {
            var attrs = Attributes(m.Groups[2].Value);
            if (parts.Groups[1].Success && !m.Groups[1].Value.Equals(parts.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) continue;
            if (parts.Groups[2].Success && attrs.GetValueOrDefault("id") != parts.Groups[2].Value) continue;
            var own = (attrs.GetValueOrDefault("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (classes.Any(c => !own.Contains(c))) continue;
            if (parts.Groups[4].Success && !(attrs.TryGetValue(parts.Groups[4].Value, out var value) && (!parts.Groups[5].Success || value == parts.Groups[5].Value))) continue;
            return Outer(m);
        }
        return null;
    }

    static Dictionary<string, string> Attributes(string text)
    {
        var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match a in Attribute.Matches(text))
            attrs.TryAdd(a.Groups[1].Value, WebUtility.HtmlDecode(a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Success ? a.Groups[3].Value : a.Groups[4].Value));
        return attrs;
    }

    // From a start tag to its matching end tag, counting nested tags of the same name.
    string Outer(Match start)
    {
        var tag = start.Groups[1].Value;
        if (VoidTags.Contains(tag) || start.Value.EndsWith("/>")) return start.Value;
        var depth = 1;
        foreach (Match m in new Regex($@"<(/?){Regex.Escape(tag)}\b[^>]*>", RegexOptions.IgnoreCase).Matches(Source, start.Index + start.Length))
        {
            depth += m.Groups[1].Value.Length > 0 ? -1 : 1;
            if (depth == 0) return Source[start.Index..(m.Index + m.Length)];
        }
        return Source[start.Index..];
    }
}
