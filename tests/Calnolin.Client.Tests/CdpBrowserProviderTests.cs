/*
 * Starts a real Chromium through CdpBrowserProvider and opens a page served by TestHttpServer. It
 * checks the page's URL and title and an element's outer HTML as dom.html returns them.
 */
using Calnolin.Client.Services;
using Xunit;

namespace Calnolin.Client.Tests;

public class CdpBrowserProviderTests
{
    [Fact]
    public async Task OpensALoopbackPageInChromiumAndReadsItsTitleAndHtml()
    {
        // Chromium looks up Google hosts at start even with background networking off, so the
        // browser is started through a wrapper that resolves no name but 127.0.0.1.
        var configured = Environment.GetEnvironmentVariable("CALNOLIN_BROWSER_EXE");
        // The wrapper runs the configured browser, or /usr/bin/chromium, with the resolver rule
        // and all original arguments. The file is made owner-executable for that.
        var wrapper = Path.Combine(Path.GetTempPath(), $"calnolin-chromium-{Guid.NewGuid():N}.sh");
        File.WriteAllText(wrapper, $"#!/bin/sh\nexec '{(string.IsNullOrEmpty(configured) ? "/usr/bin/chromium" : configured)}' '--host-resolver-rules=MAP * ~NOTFOUND, EXCLUDE 127.0.0.1' \"$@\"\n");
        File.SetUnixFileMode(wrapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Set before the provider is created, so CdpBrowserProvider starts the wrapper.
        Environment.SetEnvironmentVariable("CALNOLIN_BROWSER_EXE", wrapper);
        try
        {
            using var server = new TestHttpServer(_ => new TestHttpServer.Response(200,
                "<html><head><title>Calnolin 测试页</title></head><body><div id=\"box\"><b>你好</b></div></body></html>",
                "text/html; charset=utf-8"));
            // Bounds browser start-up, navigation and the DOM read to sixty seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await using var provider = new CdpBrowserProvider();

            var page = await provider.NavigateAsync(server.BaseUrl + "page", timeout.Token);
            var html = await provider.ExecuteAsync("dom.html", new { selector = "#box" }, timeout.Token);

            Assert.Equal((server.BaseUrl + "page", "Calnolin 测试页"), (page.Url, page.Title));
            // dom.html returns the selected element's own markup, not the whole page.
            Assert.Equal("<div id=\"box\"><b>你好</b></div>", html.GetProperty("html").GetString());
        }
        finally
        {
            // Restores the caller's setting and removes the wrapper even when an assertion fails.
            Environment.SetEnvironmentVariable("CALNOLIN_BROWSER_EXE", configured);
            File.Delete(wrapper);
        }
    }
}
