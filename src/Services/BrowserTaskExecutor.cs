/*
 * Runs browser tasks pushed by the server. One RunAsync per task id loops over fixed or
 * planner-chosen steps, drives the provider through RunStepAsync, and reports each step and the
 * final state through ReportAsync and FinishAsync, which feed both the UI callbacks and the
 * server. The _runs dictionary links a running task to later cancel and approval messages:
 * CancelLocal trips its token, and ApproveAsync installs a gate that the step loop awaits. Failed
 * reports never stop a task, because SendAsync only notifies.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using static Calnolin.Client.Services.BrowserStepDescription;

namespace Calnolin.Client.Services;

/// <summary>
/// 执行服务端经 WebSocket 下发的浏览器任务：逐步驱动浏览器 provider，把进度、结果和授权回报给界面与服务端。
/// <para>
/// <b>协议</b>（信封即 ServerConnection.SendAsync 的 <c>{"version":"v1","type","request_id","data"}</c>；data 键一律 snake_case）。
/// </para>
/// <para>
/// <b>服务端 → 客户端</b>
/// <list type="bullet">
/// <item><c>browser.task.start</c>（request_id R）data：
/// <c>{"task_id":"t1","goal":"…","source":"chat","start_url":"https://…","steps":[{…},…]}</c>。
/// source 为 <c>chat</c> 时结束后在聊天里留言，其它值（如 <c>dashboard</c>）不留言；start_url 可省略；
/// steps 可省略：给出时按顺序只执行这些固定步骤（total = 步数），省略时每步先取页面快照再调用
/// ServerBrowserPlanner（<c>POST browser/tasks/{task_id}/plan</c>），直到规划返回 done（total = 0）。
/// 步骤对象即 BrowserStepDescription 读的键：<c>{"action","url","value","save_as","selector","ref","name","key"}</c>，
/// action ∈ navigate/upload/download/click/fill/select/press/assert/extract/snapshot/wait；upload 的 value 是本机文件路径。
/// 同一 task_id 正在执行时重复的 start/resume 被忽略。</item>
/// <item><c>browser.task.resume</c>：data 同 start，另加 <c>"step":n</c>（已完成的步数，缺省 0）；
/// 用于客户端没有在执行的任务（如重连后），步号从 n+1 续编，steps 是剩余步骤（total = n + 剩余步数）。</item>
/// <item><c>browser.task.cancel</c> data：<c>{"task_id":"t1","reason":"…"}</c>（reason 缺省 <c>server_cancel</c>）。
/// 停止本地执行；任务随后照常以 cancelled 回报。任务不在本地执行时什么也不做。</item>
/// <item><c>browser.task.approval.required</c>（request_id A）data：
/// <c>{"task_id","step","total","action","description","site","page_title","expires_at"}</c>（expires_at 为 ISO-8601，必填）。
/// 客户端先回报 await_approval 进度，把请求交给界面审批（到 expires_at 或任务被取消时界面按 reject 收口）；
/// 任务若正在本地执行，在执行第 step 步（或其后任一步）之前暂停，直到有了决定：approve 继续，
/// reject 以原因 <c>approval_rejected</c> 取消任务。</item>
/// </list>
/// </para>
/// <para>
/// <b>客户端 → 服务端</b>
/// <list type="bullet">
/// <item><c>browser_task.progress</c> data：<c>{"task_id","step","total","message","state"}</c>。
/// state：<c>running</c>（开始时 step 为已完成步数，之后每步执行前一条，message 是 BrowserStepDescription 的描述）、
/// <c>await_approval</c>、以及终态 <c>completed</c>/<c>failed</c>/<c>cancelled</c>（failed 的 message 为 <c>"code: 说明"</c>）。
/// request_id 为所属 start/resume 的 R；await_approval 在任务不在本地执行时用 A。</item>
/// <item><c>browser_task.finished</c> data：<c>{"task_id","goal","source","state","message","result_text","error_code"}</c>，
/// request_id 为 R，在终态进度之后发出。result_text：规划 done 的 summary，没有则为各步读到的文本（extract/snapshot）按行连接。
/// error_code：failed 时为步骤错误码（BrowserStepException：login_required/state_changed/target_not_found/out_of_bounds/
/// execution_failed/BROWSER_STEP_INVALID/BROWSER_UPLOAD_*，或 provider 报的码），cancelled 时为取消原因
/// （<c>server_cancel</c>、<c>user_cancel</c>、<c>approval_rejected</c> 或 cancel 带来的 reason），completed 时为 null。</item>
/// <item><c>browser_task.approval.requested</c>：对 approval.required 的回复（request_id 为 A），界面作出决定后发出；
/// data 为请求的全部字段加 <c>"decision":"approve"|"reject"</c>。</item>
/// </list>
/// 用户在界面上停止任务时，MainViewModel 先调 REST <c>POST browser/tasks/{id}/cancel</c>，再调 CancelLocal(id, "user_cancel")。
/// </para>
/// <para>
/// <b>provider 命令</b>（IBrowserCommandProvider.ExecuteAsync 的 method → params → 结果）；navigate 走 NavigateAsync（即 <c>tab.open</c>）：
/// <c>tab.open</c> {url} → {url,title,tab_id}；<c>page.snapshot</c> {} → {url,title,text}（可见文本，另附可交互元素行
/// <c>[ref] 标签 名称</c>，ref 可用于后续步骤）；<c>dom.html</c> {selector,ref} → {html,text}（extract）；
/// <c>dom.click</c>/<c>dom.fill</c>/<c>dom.select</c>/<c>dom.press</c>/<c>dom.assert</c>/<c>dom.wait</c> {selector,ref,value,key} → {}；
/// <c>input.setFiles</c> {selector,ref,files:[{path}]} → {}；<c>download</c> {url,selector,ref,save_as} → {path}。
/// 结果里的 url/title 会更新当前页面，text（没有则 html）记为该步读到的文本。
/// 没有 IBrowserCommandProvider 的 provider 只能执行 navigate，其余步骤以 execution_failed 失败。
/// </para>
/// </summary>
public sealed class BrowserTaskExecutor
{
    /// <summary>
    /// Caps how much of one step's text goes into the history sent to the planner; the outputs kept
    /// for the result text are not cut.
    /// </summary>
    private const int MaxOutputChars = 1000;
    /// <summary>
    /// Built once and reused before every planned step, so the planner sees the current page's
    /// visible text and element refs.
    /// </summary>
    private static readonly JsonElement SnapshotStep = JsonSerializer.SerializeToElement(new { action = "snapshot" });

    private readonly Func<string, string, object, CancellationToken, Task> _send;
    private readonly Action<string> _setStatus;
    private readonly IBrowserProvider _provider;
    private readonly ServerBrowserPlanner _planner;
    private readonly Func<BrowserApprovalRequest, CancellationToken, Task<string>> _requestApproval;
    private readonly Action<string, bool> _notify;
    private readonly Action<BrowserTaskProgress> _onProgress;
    private readonly Action<BrowserTaskFinished> _onFinished;
    /// <summary>
    /// Keyed by task id. An entry exists only while RunAsync for that task is between TryAdd and
    /// its finally block. That makes duplicate start/resume messages no-ops and lets cancel and
    /// approval messages find the run.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskRun> _runs = new();

    public BrowserTaskExecutor(
        Func<string, string, object, CancellationToken, Task> send,
        Action<string> setStatus,
        IBrowserProvider provider,
        ServerBrowserPlanner planner,
        Func<BrowserApprovalRequest, CancellationToken, Task<string>> requestApproval,
        Action<string, bool> notify,
        Action<BrowserTaskProgress> onProgress,
        Action<BrowserTaskFinished> onFinished)
    {
        _send = send;
        _setStatus = setStatus;
        _provider = provider;
        _planner = planner;
        _requestApproval = requestApproval;
        _notify = notify;
        _onProgress = onProgress;
        _onFinished = onFinished;
    }

    /// <summary>处理 browser.task.* 信封；start/resume 在任务结束后才完成。</summary>
    public Task HandleAsync(ServerEnvelope envelope)
    {
        switch (envelope.Type)
        {
            case "browser.task.start":
                return RunAsync(envelope, 0);
            case "browser.task.resume":
                // Resume passes the number of steps already done, so with step 3 the first step
                // run here is reported as step 4; start passes 0.
                return RunAsync(envelope, ReadInt(envelope.Data, "step"));
            case "browser.task.cancel":
                // A missing task id becomes the empty string, which matches a run only if that run
                // was also started without one.
                CancelLocal(ReadString(envelope.Data, "task_id") ?? string.Empty, ReadString(envelope.Data, "reason") ?? "server_cancel");
                return Task.CompletedTask;
            case "browser.task.approval.required":
                return ApproveAsync(envelope);
            default:
                return Task.CompletedTask;
        }
    }

    /// <summary>停止本地执行（不通知服务端取消；任务以 cancelled 结束并回报）。</summary>
    public void CancelLocal(string taskId, string reason)
    {
        // The first reason stays, so a late reject from an expired dialog does not relabel a stop.
        if (_runs.TryGetValue(taskId, out var run) && !run.Cancellation.IsCancellationRequested)
        {
            // Reason is written before Cancel, so the catch in RunAsync, which runs after the
            // token fires, reads this reason.
            run.Reason = reason;
            run.Cancellation.Cancel();
        }
    }

    private async Task RunAsync(ServerEnvelope envelope, int completedSteps)
    {
        var data = envelope.Data;
        var run = new TaskRun(ReadString(data, "task_id") ?? string.Empty, envelope.RequestId, ReadString(data, "goal") ?? string.Empty, ReadString(data, "source") ?? string.Empty);
        // TryAdd fails while the same task id is running, so the duplicate returns at once without
        // reporting anything.
        if (!_runs.TryAdd(run.TaskId, run))
        {
            return;
        }

        // Clone gives each step its own backing data, independent of the envelope's JsonDocument.
        var steps = data.TryGetProperty("steps", out var stepsValue) && stepsValue.ValueKind == JsonValueKind.Array
            ? stepsValue.EnumerateArray().Select(step => step.Clone()).ToList()
            : null;
        // Total is 0 in planner mode, where the step count is unknown. With fixed steps it
        // includes completed ones, e.g. resume at 3 with 4 remaining steps reports total 7.
        var total = steps is null ? 0 : completedSteps + steps.Count;
        var cancellationToken = run.Cancellation.Token;
        var page = new PageState();
        var history = new List<object>();
        var outputs = new List<string>();
        string? summary = null;
        // step holds the number of the step last begun, so every report, including failure or
        // cancel, carries the step it happened on.
        var step = completedSteps;
        _setStatus("浏览器宿主执行任务中");
        try
        {
            await ReportAsync(run.TaskId, run.RequestId, step, total, "开始任务：" + run.Goal, "running");
            var startUrl = ReadString(data, "start_url");
            if (!string.IsNullOrEmpty(startUrl))
            {
                // The start URL is opened before any step and is not numbered, reported or
                // recorded in history.
                await RunStepAsync(JsonSerializer.SerializeToElement(new { action = "navigate", url = startUrl }), page, cancellationToken);
            }

            while (true)
            {
                // Checked at the top of each iteration, so a cancel between steps ends the loop
                // even when no awaited call observes the token.
                cancellationToken.ThrowIfCancellationRequested();
                JsonElement next;
                if (steps is not null)
                {
                    // The list index is the step count minus the steps done before this run, so
                    // with completedSteps 3 the first step read is steps[0].
                    if (step - completedSteps >= steps.Count)
                    {
                        break;
                    }
                    next = steps[step - completedSteps];
                }
                else
                {
                    // Providers without commands cannot take a snapshot, so the planner gets empty
                    // content and only the URL and title.
                    var content = _provider is IBrowserCommandProvider ? await RunStepAsync(SnapshotStep, page, cancellationToken) : string.Empty;
                    // The planner is asked for step number step + 1 and is given every earlier
                    // step's record in history.
                    var plan = await _planner.PlanAsync(run.TaskId, run.Goal, step + 1, page.Url, page.Title, content, history, cancellationToken);
                    if (plan.Done)
                    {
                        summary = plan.Action.Summary;
                        break;
                    }
                    // The planned action is turned into the same JSON shape as a fixed step, so
                    // the rest of the loop treats both alike.
                    next = JsonSerializer.SerializeToElement(new
                    {
                        action = plan.Action.Action,
                        url = plan.Action.Url,
                        value = plan.Action.Value,
                        selector = plan.Action.Selector,
                        @ref = plan.Action.Ref,
                        key = plan.Action.Key
                    });
                }

                step++;
                // An approval asked for this step (or an earlier one) holds the step until it is decided.
                if (run.Gate is { } gate && step >= run.GateStep)
                {
                    // GateStep is compared with >=, so an approval for step n also holds any later
                    // step reached before the decision. An approved gate stays completed and
                    // passes at once. WaitAsync still honours cancellation, which is how a reject
                    // releases the wait.
                    await gate.Task.WaitAsync(cancellationToken);
                }
                var description = BrowserStepDescription.Describe(next, page.Url);
                // The running report goes out before the step executes, so the server sees which
                // step is in progress.
                await ReportAsync(run.TaskId, run.RequestId, step, total, description, "running");
                var output = await RunStepAsync(next, page, cancellationToken);
                if (output.Length > 0)
                {
                    outputs.Add(output);
                }
                // Only history is trimmed to MaxOutputChars, e.g. a 5000-character snapshot
                // reaches the planner as its first 1000 characters.
                history.Add(new
                {
                    step,
                    action = ReadString(next, "action") ?? string.Empty,
                    description,
                    output = output.Length > MaxOutputChars ? output[..MaxOutputChars] : output
                });
            }

            // A non-empty planner summary replaces the collected outputs entirely; fixed-step runs
            // have no summary and join outputs with newlines.
            var resultText = string.IsNullOrEmpty(summary) ? string.Join("\n", outputs) : summary;
            await ReportAsync(run.TaskId, run.RequestId, step, total, "任务完成", "completed");
            await FinishAsync(run, "completed", "任务完成", resultText, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of this run's own token lands here; other
            // OperationCanceledExceptions fall to the general catch as failed. run.Reason becomes
            // error_code, so the server learns whether a server cancel, a user stop or a rejected
            // approval ended it.
            var message = run.Reason == "approval_rejected" ? "未获授权，任务已停止" : "任务已停止";
            await ReportAsync(run.TaskId, run.RequestId, step, total, message, "cancelled");
            await FinishAsync(run, "cancelled", message, string.Empty, run.Reason);
        }
        catch (Exception ex)
        {
            // Planner and transport failures carry no step code and count as execution_failed.
            var code = ex is BrowserStepException stepException ? stepException.Code : "execution_failed";
            var message = $"{code}: {ex.Message}";
            await ReportAsync(run.TaskId, run.RequestId, step, total, message, "failed");
            await FinishAsync(run, "failed", message, string.Empty, code);
            _notify("浏览器任务失败：" + message, true);
        }
        finally
        {
            // The entry is removed only after the final reports, which is what allows the same
            // task id to be started or resumed again.
            _runs.TryRemove(run.TaskId, out _);
            _setStatus("浏览器宿主空闲");
        }
    }

    /// <summary>执行一步，返回该步读到的文本；失败一律抛 BrowserStepException。</summary>
    private async Task<string> RunStepAsync(JsonElement step, PageState page, CancellationToken cancellationToken)
    {
        var action = ReadString(step, "action") ?? string.Empty;
        try
        {
            // navigate is the one action any IBrowserProvider can run. It replaces URL and title
            // outright and returns no text, so it never adds to outputs.
            if (action == "navigate")
            {
                var url = ReadString(step, "url");
                if (string.IsNullOrEmpty(url))
                {
                    throw new BrowserStepException("BROWSER_STEP_INVALID", "navigate 步骤缺少 url");
                }
                var navigation = await _provider.NavigateAsync(url, cancellationToken);
                page.Url = navigation.Url;
                page.Title = navigation.Title;
                return string.Empty;
            }

            if (_provider is not IBrowserCommandProvider commands)
            {
                throw new BrowserStepException("execution_failed", "当前浏览器后端只支持打开页面");
            }

            var selector = ReadString(step, "selector");
            var reference = ReadString(step, "ref");
            var value = ReadString(step, "value");
            string method;
            object parameters;
            switch (action)
            {
                case "upload":
                    method = "input.setFiles";
                    parameters = new { selector, @ref = reference, files = new[] { new { path = value } } };
                    break;
                case "download":
                    method = "download";
                    parameters = new { url = ReadString(step, "url"), selector, @ref = reference, save_as = ReadString(step, "save_as") };
                    break;
                case "extract":
                    method = "dom.html";
                    parameters = new { selector, @ref = reference };
                    break;
                case "snapshot":
                    method = "page.snapshot";
                    parameters = new { };
                    break;
                case "click":
                case "fill":
                case "select":
                case "press":
                case "assert":
                case "wait":
                    // These six map by prefix, e.g. fill becomes dom.fill; all receive the same
                    // parameter shape and the provider reads the fields it needs.
                    method = "dom." + action;
                    parameters = new { selector, @ref = reference, value, key = ReadString(step, "key") };
                    break;
                default:
                    throw new BrowserStepException("BROWSER_STEP_INVALID", "未知的浏览器步骤：" + action);
            }

            var result = await commands.ExecuteAsync(method, parameters, cancellationToken);
            // Fields absent from the result keep the previous page state, so a click result of {}
            // leaves URL and title unchanged.
            page.Url = ReadString(result, "url") ?? page.Url;
            page.Title = ReadString(result, "title") ?? page.Title;
            return ReadString(result, "text") ?? ReadString(result, "html") ?? string.Empty;
        }
        catch (Exception ex) when (ex is not BrowserStepException and not OperationCanceledException)
        {
            // Step errors and cancellations pass through unchanged. Anything else is wrapped so
            // RunAsync always gets a code, taken from ExtensionCommandException when the provider
            // raised one.
            throw new BrowserStepException(ex is ExtensionCommandException command ? command.Code : "execution_failed", ex.Message);
        }
    }

    private async Task ApproveAsync(ServerEnvelope envelope)
    {
        var data = envelope.Data;
        var request = new BrowserApprovalRequest(
            ReadString(data, "task_id") ?? string.Empty,
            ReadInt(data, "step"),
            ReadInt(data, "total"),
            ReadString(data, "action") ?? string.Empty,
            ReadString(data, "description") ?? string.Empty,
            ReadString(data, "site") ?? string.Empty,
            ReadString(data, "page_title") ?? string.Empty,
            data.GetProperty("expires_at").GetDateTimeOffset());
        // A task not executing locally gets no gate; the request is still reported, shown and
        // answered, but nothing is paused.
        _runs.TryGetValue(request.TaskId, out var run);
        TaskCompletionSource? gate = null;
        if (run is not null)
        {
            gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // A newer request replaces the run's gate. Each ApproveAsync keeps its own local
            // reference, so it still completes the gate it created.
            run.GateStep = request.Step;
            run.Gate = gate;
        }

        // While a run exists, progress uses the start request id, keeping it with the task's other
        // reports; otherwise the approval's own id is used.
        await ReportAsync(request.TaskId, run?.RequestId ?? envelope.RequestId, request.Step, request.Total, "等待授权：" + request.Description, "await_approval");
        // Linking to the run's token ends the dialog when the task is cancelled; a request with no
        // run ends only on expiry.
        using var expiry = run is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(run.Cancellation.Token);
        var remaining = request.ExpiresAt - DateTimeOffset.UtcNow;
        // An expiry already in the past becomes zero, which cancels at once instead of throwing on
        // a negative delay.
        expiry.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        var decision = await _requestApproval(request, expiry.Token);
        // The reply always goes out under the approval's request id, before the gate is released
        // or the task cancelled.
        await SendAsync("browser_task.approval.requested", envelope.RequestId, new
        {
            task_id = request.TaskId,
            step = request.Step,
            total = request.Total,
            action = request.Action,
            description = request.Description,
            site = request.Site,
            page_title = request.PageTitle,
            expires_at = request.ExpiresAt,
            decision
        });
        // Any decision other than approve counts as a reject. If the run already stopped,
        // CancelLocal keeps the first reason.
        if (decision == "approve")
        {
            gate?.TrySetResult();
        }
        else
        {
            CancelLocal(request.TaskId, "approval_rejected");
        }
    }

    private async Task ReportAsync(string taskId, string requestId, int step, int total, string message, string state)
    {
        // The UI callback runs first and synchronously, so local progress shows even when sending
        // fails.
        _onProgress(new BrowserTaskProgress(taskId, step, total, message, state));
        await SendAsync("browser_task.progress", requestId, new { task_id = taskId, step, total, message, state });
    }

    private async Task FinishAsync(TaskRun run, string state, string message, string resultText, string? errorCode)
    {
        // The UI record carries no error code; only the server message includes it.
        _onFinished(new BrowserTaskFinished(run.TaskId, run.Goal, run.Source, state, message, resultText));
        await SendAsync("browser_task.finished", run.RequestId, new
        {
            task_id = run.TaskId,
            goal = run.Goal,
            source = run.Source,
            state,
            message,
            result_text = resultText,
            error_code = errorCode
        });
    }

    /// <summary>回报服务端；连接断开等失败只提示，不中断任务。</summary>
    private async Task SendAsync(string type, string requestId, object data)
    {
        try
        {
            // CancellationToken.None lets the final reports go out after the task's own token has
            // been cancelled.
            await _send(type, requestId, data, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _notify("浏览器任务无法回报服务端：" + ex.Message, true);
        }
    }

    /// <summary>
    /// Missing, non-numeric or out-of-range values read as 0; for resume that means numbering from
    /// the first step.
    /// </summary>
    private static int ReadInt(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : 0;

    private sealed class PageState
    {
        public string Url { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-run state shared between the step loop and the cancel and approval handlers, which may
    /// run on other threads. ApproveAsync sets Gate and GateStep, and the loop reads them before
    /// each step.
    /// </summary>
    private sealed class TaskRun(string taskId, string requestId, string goal, string source)
    {
        public string TaskId { get; } = taskId;
        public string RequestId { get; } = requestId;
        public string Goal { get; } = goal;
        public string Source { get; } = source;
        public CancellationTokenSource Cancellation { get; } = new();
        public string Reason { get; set; } = "server_cancel";
        public int GateStep { get; set; }
        public TaskCompletionSource? Gate { get; set; }
    }
}
