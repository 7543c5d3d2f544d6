/*
 * Drives BrowserTaskExecutor with envelopes shaped like the server's, over a Harness that is both
 * the browser provider and the receiver of every executor callback. A task either runs fixed steps
 * or asks a ServerBrowserPlanner, backed by a TestHttpServer, for one action at a time. Browser
 * calls, progress reports, the finished report and every outgoing message are recorded. The tests
 * check call order, progress states and step numbers, and cancels or approvals that arrive while a
 * step is still running. They also check how a failing step turns into an error code.
 */
using System.Text.Json;
using Calnolin.Client.Services;
using Xunit;

namespace Calnolin.Client.Tests;

public class BrowserTaskExecutorTests
{
    /// <summary>A provider, the executor's callbacks and what it sends, all recorded in one log.</summary>
    private sealed class Harness : IBrowserProvider, IBrowserCommandProvider
    {
        /// <summary>
        /// Navigations and command methods, in call order. Approval decisions are appended here
        /// too, so a single list shows how they interleave. Log also serves as the lock for Sent
        /// and Progress, which are written from other tasks.
        /// </summary>
        public readonly List<string> Log = new();
        /// <summary>
        /// Each outgoing message with its type and the request id it answers. The data is
        /// serialized to a JsonElement so assertions can read its properties.
        /// </summary>
        public readonly List<(string Type, string RequestId, JsonElement Data)> Sent = new();
        public readonly List<BrowserTaskProgress> Progress = new();
        public readonly List<BrowserTaskFinished> Finished = new();
        public readonly List<string> Errors = new();
        /// <summary>
        /// Answers every command and succeeds with an empty object by default. Tests swap it to
        /// return page data, to throw, or to block until cancelled.
        /// </summary>
        public Func<string, JsonElement, CancellationToken, Task<object>> Command = (_, _, _) => Task.FromResult<object>(new { });
        /// <summary>
        /// The default decision rejects.
        /// </summary>
        public Func<BrowserApprovalRequest, CancellationToken, Task<string>> Approve = (_, _) => Task.FromResult("reject");
        public readonly BrowserTaskExecutor Executor;

        public Harness(ServerBrowserPlanner? planner = null)
        {
            // The delegates read the Command and Approve fields at call time, so tests may set
            // those after the executor is built. The message callback keeps only errors. Tests
            // that pass fixed steps get a planner aimed at a local port with no token.
            Executor = new BrowserTaskExecutor(
                (type, requestId, data, _) => { lock (Log) Sent.Add((type, requestId, JsonSerializer.SerializeToElement(data))); return Task.CompletedTask; },
                _ => { }, this, planner ?? new ServerBrowserPlanner("http://127.0.0.1:9/api/v1", () => null),
                (request, ct) => Approve(request, ct),
                (message, isError) => { if (isError) Errors.Add(message); },
                progress => { lock (Log) Progress.Add(progress); },
                finished => Finished.Add(finished));
        }

        /// <summary>
        /// Records the URL and always reports the page title "Start".
        /// </summary>
        public Task<BrowserNavigationResult> NavigateAsync(string url, CancellationToken cancellationToken)
        {
            lock (Log) Log.Add("navigate " + url);
            return Task.FromResult(new BrowserNavigationResult(url, "Start", 0, 1));
        }

        public async Task<JsonElement> ExecuteAsync(string method, object? parameters, CancellationToken cancellationToken)
        {
            lock (Log) Log.Add(method);
            // Parameters are turned into JSON before Command sees them, and whatever Command
            // returns is serialized back, just as a real provider would answer.
            return JsonSerializer.SerializeToElement(await Command(method, JsonSerializer.SerializeToElement(parameters), cancellationToken));
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public string[] SentTypes() => Sent.Select(message => message.Type).ToArray();
    }

    /// <summary>
    /// Wraps data as a ServerEnvelope the way the executor receives it from the server.
    /// </summary>
    private static ServerEnvelope Envelope(string type, string requestId, object data) =>
        new(type, requestId, JsonSerializer.SerializeToElement(data));

    /// <summary>
    /// A click on #a, then a fill of #b. The approval test holds the second step, and the cancel
    /// test never reaches it.
    /// </summary>
    private static readonly object[] TwoSteps =
    {
        new { action = "click", selector = "#a" },
        new { action = "fill", selector = "#b", value = "x" },
    };

    [Fact]
    public async Task PlannedTaskRunsToFinished()
    {
        // Each plan request dequeues the next answer: click ref e1, extract #result, then done
        // with a summary. A fourth request would throw on the empty queue.
        var plans = new Queue<string>(new[]
        {
            """{"action":{"action":"click","ref":"e1"}}""",
            """{"action":{"action":"extract","selector":"#result"}}""",
            """{"action":{"action":"done","summary":"找到 42"}}""",
        });
        using var server = new TestHttpServer(_ => new TestHttpServer.Response(200, plans.Dequeue()));
        using var planner = new ServerBrowserPlanner(server.ApiBase, () => "tok");
        var h = new Harness(planner);
        h.Command = (method, _, _) => Task.FromResult<object>(method switch
        {
            "page.snapshot" => new { url = "http://127.0.0.1:1/start", title = "Start", text = "page text" },
            "dom.html" => new { html = "<b>42</b>", text = "42" },
            _ => new { },
        });

        await h.Executor.HandleAsync(Envelope("browser.task.start", "r1",
            new { task_id = "t/1", goal = "查数", source = "chat", start_url = "http://127.0.0.1:1/start" }));

        // Each round takes a page.snapshot first, then runs the planned action. Extract runs as
        // dom.html. Done ends the task without a browser command.
        Assert.Equal(new[] { "navigate http://127.0.0.1:1/start", "page.snapshot", "dom.click", "page.snapshot", "dom.html", "page.snapshot" }, h.Log);
        // Steps 0 to 2 each report running, and completion reuses the last step number, 2.
        Assert.Equal(new[] { "running:0", "running:1", "running:2", "completed:2" }, h.Progress.Select(p => $"{p.State}:{p.Step}"));
        var finished = Assert.Single(h.Finished);
        Assert.Equal(("completed", "chat", "找到 42"), (finished.State, finished.Source, finished.ResultText));
        // Four progress messages and one finished message, all answering the start envelope's
        // request id r1.
        Assert.Equal(new[] { "browser_task.progress", "browser_task.progress", "browser_task.progress", "browser_task.progress", "browser_task.finished" }, h.SentTypes());
        Assert.All(h.Sent, message => Assert.Equal("r1", message.RequestId));
        Assert.Equal("找到 42", h.Sent[^1].Data.GetProperty("result_text").GetString());
        // The progress message for the click describes the action and the ref it targets.
        Assert.Equal("点击 ref e1", h.Progress[1].Message);

        // One plan request per round, three in all. Each is a POST to the escaped task id carrying
        // the planner's token.
        Assert.Equal(3, server.Requests.Count);
        Assert.All(server.Requests, request =>
        {
            Assert.Equal("POST /api/v1/browser/tasks/t%2F1/plan", request.Method + " " + request.PathAndQuery);
            Assert.Equal("Bearer tok", request.Authorization);
        });
        // The second plan request carries step 2, the snapshot text as content, and a history that
        // begins with the click.
        using var second = JsonDocument.Parse(server.Requests[1].Body);
        Assert.Equal(2, second.RootElement.GetProperty("step").GetInt32());
        Assert.Equal("page text", second.RootElement.GetProperty("content").GetString());
        Assert.Equal("click", second.RootElement.GetProperty("history")[0].GetProperty("action").GetString());
    }

    [Fact]
    public async Task CancelDuringATaskStopsIt()
    {
        var h = new Harness();
        // The first command delivers the cancel itself and then waits on its token. It returns
        // only if the cancel cancels the running command, so the test would hang otherwise.
        h.Command = async (_, _, ct) =>
        {
            await h.Executor.HandleAsync(Envelope("browser.task.cancel", "c1", new { task_id = "t1" }));
            await Task.Delay(Timeout.Infinite, ct);
            return new { };
        };

        await h.Executor.HandleAsync(Envelope("browser.task.start", "r1", new { task_id = "t1", goal = "g", source = "chat", steps = TwoSteps }));

        // The fill never runs after the cancel.
        Assert.Equal(new[] { "dom.click" }, h.Log);
        Assert.Equal(("cancelled", 1), (h.Progress[^1].State, h.Progress[^1].Step));
        Assert.Equal("cancelled", Assert.Single(h.Finished).State);
        // The cancel arrives on request id c1, but the finished message still reports why the task
        // stopped: server_cancel.
        Assert.Equal("server_cancel", h.Sent[^1].Data.GetProperty("error_code").GetString());
    }

    [Theory]
    [InlineData("approve", "completed", "dom.click,decision,dom.fill")]
    [InlineData("reject", "cancelled", "dom.click,decision")]
    public async Task ApprovalHoldsTheStepUntilDecided(string decision, string state, string order)
    {
        var h = new Harness();
        BrowserApprovalRequest? asked = null;
        // The 100 ms delay gives the executor a chance to run the fill early. Logging "decision"
        // shows whether it waited.
        h.Approve = async (request, _) =>
        {
            asked = request;
            await Task.Delay(100);
            lock (h.Log) h.Log.Add("decision");
            return decision;
        };
        h.Command = (method, _, _) =>
        {
            if (method == "dom.click")
            {
                // Sent without awaiting, so the click can return while the approval for step 2 is
                // still undecided.
                _ = h.Executor.HandleAsync(Envelope("browser.task.approval.required", "a1", new
                {
                    task_id = "t1", step = 2, total = 2, action = "fill", description = "填写 selector #b",
                    site = "127.0.0.1", page_title = "Start", expires_at = DateTimeOffset.UtcNow.AddMinutes(1)
                }));
            }
            return Task.FromResult<object>(new { });
        };

        await h.Executor.HandleAsync(Envelope("browser.task.start", "r1", new { task_id = "t1", goal = "g", source = "dashboard", steps = TwoSteps }));

        // On approve, the fill comes only after the decision. On reject, no fill follows and the
        // task ends cancelled.
        Assert.Equal(order, string.Join(",", h.Log));
        Assert.Equal(("t1", 2, "fill"), (asked!.TaskId, asked.Step, asked.Action));
        Assert.Contains(h.Progress, p => p.State == "await_approval" && p.Step == 2);
        // The decision goes back as browser_task.approval.requested, answering the approval
        // envelope's id a1.
        var reply = h.Sent.Single(message => message.Type == "browser_task.approval.requested");
        Assert.Equal(("a1", decision), (reply.RequestId, reply.Data.GetProperty("decision").GetString()));
        Assert.Equal(state, Assert.Single(h.Finished).State);
    }

    [Theory]
    [InlineData("click", "target_not_found")]
    [InlineData("hover", "BROWSER_STEP_INVALID")]
    public async Task AFailingStepFailsTheTask(string action, string code)
    {
        var h = new Harness();
        // Every command throws with code target_not_found.
        h.Command = (_, _, _) => throw new ExtensionCommandException("target_not_found", "no such element");

        await h.Executor.HandleAsync(Envelope("browser.task.start", "r1",
            new { task_id = "t1", goal = "g", source = "chat", steps = new[] { new { action, selector = "#x" } } }));

        Assert.Equal(("failed", 1), (h.Progress[^1].State, h.Progress[^1].Step));
        // A click reports the thrown code. A hover step fails with BROWSER_STEP_INVALID instead.
        // Either way the message starts with "code: " and the task fails at step 1.
        Assert.StartsWith(code + ": ", h.Progress[^1].Message);
        Assert.Equal("failed", Assert.Single(h.Finished).State);
        Assert.Equal(code, h.Sent[^1].Data.GetProperty("error_code").GetString());
        // Exactly one error reaches the message callback.
        Assert.Single(h.Errors);
    }
}
