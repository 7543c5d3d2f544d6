// Stand-in for WorkBuddy's browser-mcp as BrowserMcpClient speaks to it: JSON-RPC 2.0 over stdio, one
// JSON object per line (UTF-8, no BOM). It answers initialize and the tools NavigateAsync calls:
// browsers_list (one browser), tabs_new (fetches the page over HTTP) and tab_title (that page's <title>).
// It opens no browser.
//
// Build:  dotnet build stubs/StandInBrowserMcp
// Use:    CALNOLIN_BROWSER_PROVIDER=workbuddy and CALNOLIN_BROWSER_MCP=<full path of the built
//         stubs/StandInBrowserMcp/bin/Debug/net10.0/StandInBrowserMcp(.exe)>; the client starts it.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var utf8 = new UTF8Encoding(false);
var input = new StreamReader(Console.OpenStandardInput(), utf8);
var output = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(20) };
var titles = new Dictionary<long, string>();

while (await input.ReadLineAsync() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    var request = JsonNode.Parse(line)!;
    if (request["id"] is not { } id) continue; // notifications get no answer
    var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
    switch ((string?)request["method"])
    {
        case "initialize":
            reply["result"] = new JsonObject
            {
                ["protocolVersion"] = "2024-11-05",
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                ["serverInfo"] = new JsonObject { ["name"] = "stand-in-browser-mcp", ["version"] = "0.1.0" },
            };
            break;
        case "tools/call":
            try
            {
                var payload = await CallAsync((string?)request["params"]?["name"], request["params"]?["arguments"]);
                reply["result"] = new JsonObject
                {
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = payload.ToJsonString() }),
                    ["structuredContent"] = payload,
                };
            }
            catch (Exception ex)
            {
                reply["result"] = new JsonObject { ["isError"] = true, ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = ex.Message }) };
            }
            break;
        default:
            reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = "method not found" };
            break;
    }
    await output.WriteLineAsync(reply.ToJsonString());
}

async Task<JsonObject> CallAsync(string? name, JsonNode? args)
{
    switch (name)
    {
        case "browsers_list":
            return new JsonObject { ["result"] = new JsonArray(new JsonObject { ["browser_id"] = 1, ["name"] = "stand-in browser" }) };
        case "tabs_new":
        {
            var html = await http.GetStringAsync((string?)args?["url"] ?? throw new ArgumentException("url is required"));
            var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value;
            var tabId = titles.Count + 1L;
            titles[tabId] = WebUtility.HtmlDecode(title).Trim();
            return new JsonObject { ["result"] = new JsonObject { ["tab_id"] = tabId, ["browser_id"] = 1 } };
        }
        case "tab_title":
            return new JsonObject { ["result"] = new JsonObject { ["title"] = titles.GetValueOrDefault((long?)args?["tab_id"] ?? 0, "") } };
        default:
            throw new InvalidOperationException("the stand-in browser-mcp does not know " + name);
    }
}
