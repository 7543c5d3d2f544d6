using System.Net;
using System.Text;

namespace Calnolin.Client.Tests;

/// <summary>
/// A small HTTP listener on 127.0.0.1 for client tests: each request is recorded and answered by
/// the handler the test gives.
/// </summary>
public sealed class TestHttpServer : IDisposable
{
    public sealed record Request(string Method, string PathAndQuery, string? Authorization, string Body, string? ContentType);
    public sealed record Response(int Status, string Body, string ContentType = "application/json");

    private readonly HttpListener _listener;
    private readonly Func<Request, Response> _handler;

    public List<Request> Requests { get; } = new();
    public string BaseUrl { get; }

    public TestHttpServer(Func<Request, Response> handler)
    {
        _handler = handler;
        for (var attempt = 0; ; attempt++)
        {
            var port = Random.Shared.Next(20000, 60000);
            BaseUrl = $"http://127.0.0.1:{port}/";
            // A listener that fails to start is disposed, so each attempt takes a new one.
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            try { _listener.Start(); break; }
            catch (HttpListenerException) when (attempt < 20) { }
        }
        _ = Task.Run(LoopAsync);
    }

    /// <summary>The API base the clients are given: the server root plus "api/v1".</summary>
    public string ApiBase => BaseUrl + "api/v1";

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = new Request(context.Request.HttpMethod, context.Request.Url!.PathAndQuery,
                context.Request.Headers["Authorization"], await reader.ReadToEndAsync(), context.Request.ContentType);
            lock (Requests) Requests.Add(request);
            Response response;
            try { response = _handler(request); }
            catch (Exception ex) { response = new Response(500, ex.Message, "text/plain"); }
            var bytes = Encoding.UTF8.GetBytes(response.Body);
            context.Response.StatusCode = response.Status;
            context.Response.ContentType = response.ContentType;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
