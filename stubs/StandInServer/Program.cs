// Stand-in for the backend service the client talks to (REST under /api/v1/, the client
// WebSocket /ws/client) and for the OpenAI-compatible embedding API of QwenEmbeddingClient.
// It is no real sign-in, AI, billing, rendering or device service: state lives in memory, replies
// are made from the request and from seeded data, and orders are never paid.
//
// Start:  dotnet run --project stubs/StandInServer -- --urls http://127.0.0.1:5080
//         [--email user@example.com --password password123]   (or env STANDIN_EMAIL / STANDIN_PASSWORD)
// Drive:  POST /stand-in/push {"type","request_id"?,"data"} pushes an envelope to the connected client;
//         GET /stand-in/messages[?type=] reads back what the client sent (the last tool.register is kept).
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var cfg = builder.Configuration;
var s = new State(cfg["email"] ?? cfg["STANDIN_EMAIL"] ?? "user@example.com",
    cfg["password"] ?? cfg["STANDIN_PASSWORD"] ?? "password123");
var media = Path.Combine(AppContext.BaseDirectory, "media");
s.Files["blank-clip"] = (File.ReadAllBytes(Path.Combine(media, "blank.mp4")), "video/mp4");
s.Files["placeholder"] = (File.ReadAllBytes(Path.Combine(media, "placeholder.png")), "image/png");
var hub = new Hub(s);

app.UseWebSockets();
// Every /api/v1 path but auth/* and the signed file links needs a live access token.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (path.StartsWith("/api/v1/") && !path.StartsWith("/api/v1/auth/") && !path.StartsWith("/api/v1/files/")
        && !s.ValidAccess(Bearer(ctx.Request)))
    {
        await Err(401, "UNAUTHORIZED", "missing or expired access token").ExecuteAsync(ctx);
        return;
    }
    await next();
});

var api = app.MapGroup("/api/v1");

// --- auth ---
api.MapPost("auth/login", (LoginBody b) =>
    string.Equals(b.Email?.Trim(), s.Email, StringComparison.OrdinalIgnoreCase) && b.Password == s.Password
        ? Results.Ok(s.IssueToken())
        : Err(401, "INVALID_CREDENTIALS", "email or password is incorrect"));
api.MapPost("auth/refresh", (RefreshBody b) =>
{
    lock (s) return b.RefreshToken is not null && s.Refresh.Remove(b.RefreshToken)
        ? Results.Ok(s.IssueToken())
        : Err(401, "INVALID_REFRESH_TOKEN", "refresh token is not valid");
});
api.MapPost("auth/password", (PasswordBody b) =>
{
    lock (s)
    {
        if (b.CurrentPassword != s.Password) return Err(401, "INVALID_CREDENTIALS", "current password is incorrect");
        if ((b.NewPassword ?? "").Length < 8) return Err(400, "WEAK_PASSWORD", "new password is too short");
        if (b.NewPassword == s.Password) return Err(400, "SAME_PASSWORD", "new password equals the current one");
        s.Password = b.NewPassword!;
        return Results.Ok(s.IssueToken());
    }
});

// --- chat: the reply is made from the message ---
api.MapPost("chat", (ChatBody b) => string.IsNullOrWhiteSpace(b.Message)
    ? Err(400, "INVALID_REQUEST", "message is empty")
    : Results.Ok(new { reply = $"[stand-in] You said: \"{b.Message.Trim()}\" ({b.History?.Count ?? 0} earlier turns)." }));

// --- voices ---
api.MapGet("voices", () => { lock (s) return Results.Ok(new { items = s.Voices.ToList() }); });
api.MapGet("voices/presets", () => Results.Ok(new { items = Seed.Presets, selected = s.SelectedPreset }));
api.MapPut("voice-preset", (PresetBody b) =>
{
    var id = b.VoiceId ?? "";
    if (id.Length > 0 && !Seed.Presets.Any(p => p.Id == id)) return Err(404, "VOICE_NOT_FOUND", "unknown preset voice");
    s.SelectedPreset = id.Length > 0 ? id : null;
    return Results.NoContent();
});
api.MapPost("voices", async (HttpRequest req) =>
{
    var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
    var name = form?["name"].ToString().Trim() ?? "";
    var file = form?.Files.GetFile("file");
    if (name.Length == 0 || file is null || file.Length == 0) return Err(400, "INVALID_REQUEST", "name and file are required");
    if (file.Length > 10 * 1024 * 1024) return Err(413, "SAMPLE_TOO_LARGE", "sample is larger than 10 MB");
    lock (s)
    {
        if (s.Voices.Count >= 10) return Err(409, "VOICE_LIMIT_EXCEEDED", "at most 10 voices");
        var id = ++s.NextId;
        var voice = new Voice { Id = id, Name = name, ProviderVoiceId = $"standin-voice-{id}", CreatedAt = DateTimeOffset.UtcNow };
        s.Voices.Add(voice);
        return Results.Ok(voice);
    }
});
api.MapPut("voices/{id:long}", (long id, ActiveBody b) =>
{
    lock (s)
    {
        var voice = s.Voices.FirstOrDefault(v => v.Id == id);
        if (voice is null) return Err(404, "VOICE_NOT_FOUND", "voice not found");
        if (voice.Status != "ready") return Err(409, "VOICE_NOT_READY", "voice is still deploying");
        if (b.Active) s.Voices.ForEach(v => v.Active = false);
        voice.Active = b.Active;
        return Results.Ok(voice);
    }
});
api.MapDelete("voices/{id:long}", (long id) =>
{
    lock (s) return s.Voices.RemoveAll(v => v.Id == id) > 0 ? Results.NoContent() : Err(404, "VOICE_NOT_FOUND", "voice not found");
});

// --- devices (seeded; a line rings, with no caller, while it dials a call job) ---
api.MapGet("devices", () =>
{
    lock (s) return Results.Ok(new
    {
        items = Seed.Devices.Select(d => new { device_id = d.Id, online = d.Online,
            call_state = s.CallJobs.Any(j => j.DeviceId == d.Id && j.Status == "dialing") ? "ringing" : "idle", caller_phone = (string?)null }).ToList(),
    });
});

// --- billing: orders stay unpaid ---
api.MapGet("billing/plans", () => Results.Ok(new { items = Seed.Plans }));
api.MapGet("billing/subscription", () => Results.Ok(new { subscription = s.Subscription() }));
api.MapGet("billing/orders", (int? limit) => { lock (s) return Results.Ok(new { items = s.Orders.OrderByDescending(o => o.Id).Take(limit ?? 20).ToList() }); });
api.MapPost("billing/orders", (OrderBody b) =>
{
    var plan = Seed.Plans.FirstOrDefault(p => p.VersionId == b.PlanVersionId);
    if (plan is null) return Err(400, "INVALID_REQUEST", "unknown plan version");
    lock (s)
    {
        var id = ++s.NextId;
        var order = new Order(id, $"SI{DateTime.UtcNow:yyyyMMddHHmmss}{id}", plan.Name, plan.PriceCents, plan.Currency, "pending", DateTimeOffset.UtcNow);
        s.Orders.Add(order);
        return Results.Ok(order);
    }
});
api.MapPost("billing/orders/{id:long}/pay", (long id, HttpRequest req) =>
{
    lock (s) return s.Orders.Any(o => o.Id == id)
        ? Results.Ok(new { pay_url = $"{req.Scheme}://{req.Host}/stand-in/pay/{id}" })
        : Err(404, "ORDER_NOT_FOUND", "order not found");
});
app.MapGet("/stand-in/pay/{id:long}", (long id) => Results.Content(
    $"<html><head><title>Stand-in payment</title></head><body><p>Stand-in payment page for order {id}: no payment is taken here, and the order stays unpaid.</p></body></html>",
    "text/html; charset=utf-8"));

// --- creative jobs, gallery, share ---
api.MapPost("creative/jobs", async (HttpRequest req) =>
{
    var key = req.Headers["Idempotency-Key"].ToString();
    var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
    var file = form?.Files.GetFile("file");
    string F(string name) => form?[name].ToString() ?? "";
    var kind = F("kind");
    if (file is null || file.Length == 0 || kind is not ("video" or "image")) return Err(400, "INVALID_REQUEST", "file and kind are required");
    if (file.Length > 10 * 1024 * 1024) return Err(413, "IMAGE_TOO_LARGE", "image is larger than 10 MB");
    if (kind == "video" && F("goal") is not ("product_opening" or "creative_scene")) return Err(400, "INVALID_REQUEST", "video jobs need a goal");
    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    // What the key stands for: the form's fields and the image's bytes.
    var request = string.Join("\n", form!.OrderBy(f => f.Key).Select(f => $"{f.Key}={f.Value}")) + "\n" + Convert.ToHexString(SHA256.HashData(buffer.ToArray()));
    lock (s)
    {
        if (key.Length > 0 && s.JobKeys.TryGetValue(key, out var known))
            return known.Request == request ? Results.Ok(new { job = s.Jobs.First(j => j.Id == known.Id) })
                : Err(409, "CREATIVE_JOB_KEY_TAKEN", "idempotency key was used for another request");
        int? duration = null;
        if (F("ref_source").Length > 0)
        {
            var refId = long.TryParse(F("ref_id"), out var r) ? r : 0;
            var (refKind, refSeconds) = F("ref_source") switch
            {
                "template" => Seed.Gallery.FirstOrDefault(g => g.Id == refId && g.CanGenerate) is { } g ? (g.Kind, g.DurationSeconds) : default,
                "job" => s.Jobs.FirstOrDefault(j => j.Id == refId && j.HasResult) is { } j ? (j.Kind, j.DurationSeconds) : default,
                _ => default((string?, int?)),
            };
            if (refKind != kind || kind == "video" && refSeconds is null) return Err(400, "CREATIVE_REF_NOT_AVAILABLE", "reference is not available");
            if (kind == "video") duration = refSeconds + 5;
        }
        else if (kind == "video") duration = 5;
        var cost = kind == "video" ? (duration!.Value + 4) / 5 : 1;
        if (cost > s.CreativeRemaining(kind)) return Err(403, "creative_quota_exceeded", "creative quota exceeded");
        var id = ++s.NextId;
        s.Files[$"upload-{id}"] = (buffer.ToArray(), file.ContentType);
        var job = new CreativeJob
        {
            Id = id, JobKey = $"cj-{id}", Kind = kind, Goal = F("goal"), Style = F("style"), DurationSeconds = duration,
            QuotaCost = cost, CreatedAt = DateTimeOffset.UtcNow, RefSource = form!["ref_source"].FirstOrDefault(),
            RefId = long.TryParse(F("ref_id"), out var rid) ? rid : null, Title = F("product_name"),
        };
        s.Jobs.Add(job);
        if (key.Length > 0) s.JobKeys[key] = (id, request);
        return Results.Ok(new { job });
    }
});
api.MapGet("creative/jobs", (int? page, int? page_size) =>
{
    int p = Math.Max(page ?? 1, 1), size = Math.Max(page_size ?? 20, 1);
    lock (s) return Results.Ok(new { items = s.Jobs.OrderByDescending(j => j.Id).Skip((p - 1) * size).Take(size).ToList(), total = s.Jobs.Count, page = p, page_size = size });
});
api.MapGet("creative/jobs/{id:long}", (long id) => WithJob(id, job => Results.Ok(new { job })));
api.MapPost("creative/jobs/{id:long}/result-url", (long id) => WithJob(id, job => job.HasResult
    ? Results.Ok(new { url = "files/" + job.ResultKey, expires_at = DateTimeOffset.UtcNow.AddMinutes(30), poster_url = job.PosterUrl })
    : Err(409, "CREATIVE_RESULT_NOT_READY", "result is not ready")));
api.MapPost("creative/jobs/{id:long}/share", (long id, ShareBody b) => WithJob(id, job =>
{
    if (b.Shared && !b.Consent) return Err(400, "INVALID_REQUEST", "sharing needs consent");
    if (!job.HasResult) return Err(409, "CREATIVE_RESULT_NOT_READY", "result is not ready");
    job.Shared = b.Shared;
    return Results.Ok(new { job });
}));
api.MapGet("files/{key}", (string key) =>
{
    lock (s) return s.Files.TryGetValue(key, out var f) ? Results.File(f.Data, f.Type) : Err(404, "CREATIVE_LINK_INVALID", "link is not valid");
});
api.MapGet("creative/gallery", (int? page, int? page_size, string? kind) =>
{
    int p = Math.Max(page ?? 1, 1), size = Math.Max(page_size ?? 20, 1);
    lock (s)
    {
        var all = Seed.Gallery.Concat(s.Jobs.Where(j => j.Shared && j.HasResult).OrderByDescending(j => j.Id).Select(j => new GalleryItem(
            "job", j.Id, j.Kind, j.Title.Length > 0 ? j.Title : $"{j.Kind} #{j.Id}", j.Style, j.Goal, j.DurationSeconds, true, j.CreatedAt, false, j.PosterUrl)))
            .Where(g => kind is null || g.Kind == kind).ToList();
        return Results.Ok(new { items = all.Skip((p - 1) * size).Take(size), total = all.Count, page = p, page_size = size });
    }
});
api.MapGet("creative/gallery/{source}/{id:long}/preview-url", (string source, long id) =>
{
    string? url;
    lock (s) url = source switch
    {
        "template" => Seed.Gallery.FirstOrDefault(g => g.Id == id) is { } g ? (g.Kind == "video" ? "files/blank-clip" : "files/placeholder") : null,
        "job" => s.Jobs.FirstOrDefault(j => j.Id == id && j.HasResult) is { } j ? "files/" + j.ResultKey : null,
        _ => null,
    };
    return url is null ? Err(404, "CREATIVE_RESULT_NOT_FOUND", "no such case")
        : Results.Ok(new { url, expires_at = DateTimeOffset.UtcNow.AddMinutes(30), poster_url = "files/placeholder" });
});

// --- contacts, scripts (seeded) ---
api.MapGet("contacts", (int? page, int? page_size, string? q) =>
{
    int p = Math.Max(page ?? 1, 1), size = Math.Max(page_size ?? 20, 1);
    var all = Seed.Contacts.Where(c => string.IsNullOrWhiteSpace(q) || c.Name.Contains(q.Trim()) || c.PhoneE164.Contains(q.Trim())).ToList();
    return Results.Ok(new { items = all.Skip((p - 1) * size).Take(size), total = all.Count, page = p, page_size = size });
});
api.MapGet("scripts", (int? page, int? page_size, string? status) =>
{
    int p = Math.Max(page ?? 1, 1), size = Math.Max(page_size ?? 20, 1);
    var all = Seed.Scripts.Where(x => string.IsNullOrEmpty(status) || x.Status == status).ToList();
    return Results.Ok(new { items = all.Skip((p - 1) * size).Take(size).Select(x => new { x.Id, x.Name, x.Status }), total = all.Count });
});
api.MapGet("scripts/{id:long}/versions", (long id) => Seed.Scripts.FirstOrDefault(x => x.Id == id) is { } script
    ? Results.Ok(new { items = script.Versions })
    : Err(404, "SCRIPT_NOT_FOUND", "script not found"));

// --- outbound call jobs: numbers are checked, jobs move queued -> dialing -> completed ---
api.MapGet("call-jobs", (string? batch_id) =>
{
    lock (s) return Results.Ok(new { items = s.CallJobs.Where(j => batch_id is null || j.BatchId == batch_id).ToList() });
});
api.MapPost("call-jobs/batch", (BatchBody b) =>
{
    var numbers = b.PhoneNumbers ?? [];
    if (numbers.Count == 0 || numbers.Count > 500) return Err(400, "INVALID_REQUEST", "a batch holds 1 to 500 numbers");
    if (b.ScriptVersionId is { } sv && !Seed.Scripts.Any(x => x.Versions.Any(v => v.Id == sv && v.Status == "published")))
        return Err(400, "INVALID_REQUEST", "script version is not published");
    lock (s)
    {
        var batchId = $"batch-{++s.NextId}";
        var now = DateTimeOffset.UtcNow;
        var seen = new HashSet<string>();
        var invalid = new List<object>();
        var jobs = new List<CallJob>();
        var duplicates = 0;
        foreach (var raw in numbers)
        {
            var phone = Regex.Replace(raw ?? "", @"[\s\-\.\(\)（）]", "");
            if (!Regex.IsMatch(phone, @"^(\+[1-9]\d{6,14}|1[3-9]\d{9})$")) { invalid.Add(new { phone_number = raw, reason = "invalid_format" }); continue; }
            if (!seen.Add(phone)) { duplicates++; continue; }
            if (s.CallJobs.Any(j => j.PhoneNumber == phone && j.Status is "queued" or "dialing")) { invalid.Add(new { phone_number = raw, reason = "duplicate" }); continue; }
            var contact = Seed.Contacts.FirstOrDefault(c => c.PhoneE164 == phone || c.PhoneE164 == "+86" + phone);
            if (contact is { Dnc: true }) { invalid.Add(new { phone_number = raw, reason = "dnc" }); continue; }
            var n = jobs.Count;
            var job = new CallJob
            {
                Id = $"job-{++s.NextId}", PhoneNumber = phone, ContactId = contact?.Id ?? 0, CallTaskId = s.NextId,
                PreferredDeviceId = b.PreferredDeviceId ?? "", Line = Seed.Devices.Where(d => d.Online).ElementAt(n % 2).Id,
                ScheduledAt = now, CreatedAt = now, DialAt = now.AddSeconds(4 + 3 * n), DoneAt = now.AddSeconds(10 + 3 * n),
                ScriptVersionId = b.ScriptVersionId, BatchId = batchId,
            };
            jobs.Add(job);
            s.CallJobs.Add(job);
        }
        return Results.Ok(new { batch_id = batchId, accepted = jobs.Count, duplicates, invalid, jobs });
    }
});

// --- browser tasks: tasks are known from pushed browser.task.start/resume; states follow the client's reports ---
// The planner opens the first URL named in the goal, then finishes with a summary made from the page it was sent.
api.MapPost("browser/tasks/{id}/plan", (string id, PlanBody b) =>
{
    var target = Regex.Match(b.Goal ?? "", @"https?://[^\s，。]+").Value;
    if (target.Length > 0 && b.History?.Any(h => h.TryGetProperty("action", out var a) && a.GetString() == "navigate") != true
        && !string.Equals(b.Url?.TrimEnd('/'), target.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        return Results.Ok(new { action = new { action = "navigate", url = target, reason = "open the page the goal names" } });
    var content = b.Content ?? "";
    return Results.Ok(new { action = new { action = "done", summary = $"{b.Title} ({b.Url})\n{(content.Length > 500 ? content[..500] : content)}".Trim() } });
});
api.MapPost("browser/tasks/{id}/cancel", (string id) =>
{
    lock (s)
    {
        if (!s.Tasks.TryGetValue(id, out var state)) return Err(404, "TASK_NOT_FOUND", "task not found");
        if (state is "completed" or "failed" or "cancelled") return Err(409, "TASK_NOT_CANCELLABLE", "task has ended");
        s.Tasks[id] = "cancelled";
        return Results.Ok(new { });
    }
});

// --- OpenAI-compatible embeddings (CALNOLIN_QWEN_BASE_URL=http://127.0.0.1:PORT/compatible-mode/v1) ---
app.MapPost("/compatible-mode/v1/embeddings", (HttpRequest req, EmbedBody b) =>
{
    // Any non-empty bearer value passes here, whereas the real embeddings API rejects keys it does
    // not know.
    if (string.IsNullOrWhiteSpace(Bearer(req))) return Err(401, "InvalidApiKey", "missing API key");
    var inputs = b.Input.ValueKind == JsonValueKind.Array ? b.Input.EnumerateArray().Select(e => e.GetString() ?? "").ToList()
        : b.Input.ValueKind == JsonValueKind.String ? [b.Input.GetString()!] : new List<string>();
    if (inputs.Count == 0) return Err(400, "InvalidParameter", "input is empty");
    var dims = b.Dimensions is > 0 and <= 4096 ? b.Dimensions.Value : 1024;
    // The reply carries only the model and, per input, the embedding and index. It has none of the
    // "object" and "usage" fields an OpenAI embeddings response includes.
    return Results.Ok(new { model = b.Model, data = inputs.Select((text, i) => new { embedding = Embed(text, dims), index = i }) });
});

// --- client WebSocket and the stand-in's own controls ---
app.Map("/ws/client", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    if (!s.ValidAccess(Bearer(ctx.Request))) { await Err(401, "UNAUTHORIZED", "missing or expired access token").ExecuteAsync(ctx); return; }
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    await hub.RunAsync(socket, ctx.RequestAborted);
});
app.MapPost("/stand-in/push", async (JsonObject envelope) =>
{
    if (envelope["type"] is null) return Err(400, "INVALID_REQUEST", "type is required");
    envelope["version"] = "v1";
    envelope["request_id"] ??= "req-" + State.NewKey()[..12];
    if ((string?)envelope["type"] is "browser.task.start" or "browser.task.resume" && (string?)envelope["data"]?["task_id"] is { } task)
        lock (s) s.Tasks[task] = "running";
    return await hub.PushAsync(envelope) ? Results.Ok(new { request_id = envelope["request_id"]!.GetValue<string>() })
        : Err(409, "NOT_CONNECTED", "no client is connected");
});
app.MapGet("/stand-in/messages", (string? type) =>
{
    lock (s) return Results.Ok(new { registration = s.Registration, messages = s.Received.Where(m => type is null || (string?)m["type"] == type).ToList() });
});

app.Run();

static string? Bearer(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
}

static IResult Err(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

IResult WithJob(long id, Func<CreativeJob, IResult> then)
{
    lock (s) return s.Jobs.FirstOrDefault(j => j.Id == id) is { } job ? then(job) : Err(404, "CREATIVE_JOB_NOT_FOUND", "job not found");
}

// Hashed character trigrams, L2-normalised: similar texts give near vectors.
static float[] Embed(string text, int dims)
{
    // This is not a model embedding. Texts come out near only when they share three-character
    // runs, so words with the same meaning but no common letters come out unrelated.
    var vector = new float[dims];
    var padded = " " + text.ToLowerInvariant() + " ";
    for (var i = 0; i + 3 <= padded.Length; i++)
    {
        var hash = 2166136261u;
        foreach (var c in padded.AsSpan(i, 3)) hash = (hash ^ c) * 16777619u;
        vector[hash % (uint)dims] += (hash >> 31) == 0 ? 1f : -1f;
    }
    var norm = MathF.Sqrt(vector.Sum(x => x * x));
    if (norm > 0) for (var i = 0; i < dims; i++) vector[i] /= norm;
    return vector;
}

record LoginBody(string? Email, string? Password);
record RefreshBody(string? RefreshToken);
record PasswordBody(string? CurrentPassword, string? NewPassword);
record ChatBody(string? Message, List<JsonElement>? History);
record PresetBody(string? VoiceId);
record ActiveBody(bool Active);
record OrderBody(long PlanVersionId);
record ShareBody(bool Shared, bool Consent);
record BatchBody(List<string?>? PhoneNumbers, long? ScriptVersionId, string? PreferredDeviceId);
record PlanBody(string? Goal, int Step, string? Url, string? Title, string? Content, List<JsonElement>? History);
record EmbedBody(string? Model, JsonElement Input, int? Dimensions);

record Preset(string Id, string Name, string Gender, string Traits, string Scenes);
record Device(string Id, bool Online);
record Plan(long PlanId, long VersionId, string Name, long PriceCents, string Currency);
record Order(long Id, string OrderNo, string PlanName, long AmountCents, string Currency, string Status, DateTimeOffset CreatedAt);
record GalleryItem(string Source, long Id, string Kind, string Title, string Style, string Goal, int? DurationSeconds,
    bool CanGenerate, DateTimeOffset CreatedAt, bool Featured, string PosterUrl);
record Contact(long Id, string Name, string PhoneE164, bool Dnc, bool ConsentMarketing);
record ScriptVersion(long Id, int Version, string Status);
record Script(long Id, string Name, string Status, ScriptVersion[] Versions);

/// <summary>A custom voice: deploying for a few seconds after upload, then ready.</summary>
sealed class Voice
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string ProviderVoiceId { get; init; } = "";
    public string TargetModel => "stand-in-tts";
    public string Status => DateTimeOffset.UtcNow >= CreatedAt.AddSeconds(8) ? "ready" : "deploying";
    public bool Active { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>A creative job: queued, running after 3 s, succeeded after 15 s with the uploaded image
/// (image jobs) or the blank placeholder clip (video jobs) as its result.</summary>
sealed class CreativeJob
{
    public long Id { get; init; }
    public string JobKey { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Goal { get; init; } = "";
    public string Style { get; init; } = "";
    public string Status => Age < 3 ? "queued" : Age < 15 ? "running" : "succeeded";
    public int? DurationSeconds { get; init; }
    public int QuotaCost { get; init; }
    public string? ErrorCode => null;
    public string? ErrorMessage => null;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? StartedAt => Age < 3 ? null : CreatedAt.AddSeconds(3);
    public DateTimeOffset? EndedAt => HasResult ? CreatedAt.AddSeconds(15) : null;
    public DateTimeOffset? ExpiresAt => HasResult ? CreatedAt.AddDays(7) : null;
    public bool HasResult => Age >= 15;
    public bool Shared { get; set; }
    public bool Featured => false;
    public string? RefSource { get; init; }
    public long? RefId { get; init; }
    public string PosterUrl => HasResult ? $"files/upload-{Id}" : "";
    [JsonIgnore] public string Title { get; init; } = "";
    [JsonIgnore] public string ResultKey => Kind == "video" ? "blank-clip" : $"upload-{Id}";
    double Age => (DateTimeOffset.UtcNow - CreatedAt).TotalSeconds;
}

/// <summary>An outbound call job: queued, dialing from DialAt, completed from DoneAt.</summary>
sealed class CallJob
{
    public string Id { get; init; } = "";
    public string PhoneNumber { get; init; } = "";
    public string Status => DateTimeOffset.UtcNow < DialAt ? "queued" : DateTimeOffset.UtcNow < DoneAt ? "dialing" : "completed";
    public string CallId => Status == "completed" ? "call-" + Id : "";
    public long ContactId { get; init; }
    public long CallTaskId { get; init; }
    public long CustomerId => 1;
    public string PreferredDeviceId { get; init; } = "";
    public string DeviceId => Status == "queued" ? "" : Line;
    public int Priority => 0;
    public int Attempts => Status == "queued" ? 0 : 1;
    public string LastError => "";
    public DateTimeOffset ScheduledAt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt => Status switch { "queued" => CreatedAt, "dialing" => DialAt, _ => DoneAt };
    public long? ScriptVersionId { get; init; }
    public string? BatchId { get; init; }
    [JsonIgnore] public string Line { get; init; } = "";
    [JsonIgnore] public DateTimeOffset DialAt { get; init; }
    [JsonIgnore] public DateTimeOffset DoneAt { get; init; }
}

/// <summary>Everything the stand-in keeps, in memory; callers lock on the instance.</summary>
sealed class State(string email, string password)
{
    public string Email { get; } = email.Trim();
    public string Password { get; set; } = password;
    public long NextId = 1000;
    public readonly Dictionary<string, DateTimeOffset> Access = new();
    public readonly HashSet<string> Refresh = new();
    public string? SelectedPreset;
    public readonly List<Voice> Voices = new();
    public readonly List<Order> Orders = new();
    public readonly List<CreativeJob> Jobs = new();
    public readonly Dictionary<string, (long Id, string Request)> JobKeys = new();
    public readonly Dictionary<string, (byte[] Data, string Type)> Files = new();
    public readonly List<CallJob> CallJobs = new();
    public readonly Dictionary<string, string> Tasks = new();
    public JsonNode? Registration;
    public readonly List<JsonNode> Received = new();
    readonly DateTimeOffset _started = DateTimeOffset.UtcNow;

    public static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public object IssueToken()
    {
        var token = new { access_token = NewKey(), refresh_token = NewKey(), expires_at = DateTimeOffset.UtcNow.AddHours(1), user_id = 1, account_id = 1, role = "owner" };
        lock (this) { Access[token.access_token] = token.expires_at; Refresh.Add(token.refresh_token); }
        return new { token };
    }

    public bool ValidAccess(string? token)
    {
        lock (this) return token is not null && Access.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow;
    }

    public long CreativeRemaining(string kind)
        => (kind == "video" ? Seed.VideoMonthly : Seed.ImageMonthly) - Jobs.Where(j => j.Kind == kind).Sum(j => j.QuotaCost);

    /// <summary>The seeded user's plan; usage is counted from this run's jobs.</summary>
    public object Subscription()
    {
        var now = DateTimeOffset.UtcNow;
        var periodStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        lock (this)
        {
            var calls = CallJobs.Count(j => j.Status == "completed");
            long videoLeft = CreativeRemaining("video"), imageLeft = CreativeRemaining("image");
            return new
            {
                plan_name = Seed.Plans[0].Name, status = "active", expires_at = _started.AddDays(30),
                usage = new
                {
                    call_seconds = calls * 30, included_call_minutes = 1000, remaining_call_seconds = 60000 - calls * 30, call_count = calls,
                    period_start = periodStart, period_end = periodStart.AddMonths(1),
                    creative_video_used = Seed.VideoMonthly - videoLeft, creative_image_used = Seed.ImageMonthly - imageLeft,
                    creative_video_remaining = videoLeft, creative_image_remaining = imageLeft,
                },
                entitlements = new Dictionary<string, long> { ["creative_video_monthly"] = Seed.VideoMonthly, ["creative_image_monthly"] = Seed.ImageMonthly },
            };
        }
    }
}

/// <summary>The one connected client socket: sends pushes to it and records what it sends.</summary>
sealed class Hub(State s)
{
    readonly SemaphoreSlim _send = new(1, 1);
    WebSocket? _socket;

    public async Task RunAsync(WebSocket socket, CancellationToken ct)
    {
        _socket = socket; // the newest connection wins
        await SendAsync(new JsonObject { ["version"] = "v1", ["type"] = "session.ready", ["request_id"] = null, ["data"] = new JsonObject { ["user_id"] = 1 } });
        var chunk = new byte[64 * 1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(chunk, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                        return;
                    }
                    message.Write(chunk, 0, result.Count);
                }
                while (!result.EndOfMessage);
                Record(JsonNode.Parse(message.ToArray()));
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException) { }
        finally { if (_socket == socket) _socket = null; }
    }

    void Record(JsonNode? envelope)
    {
        if (envelope is null) return;
        lock (s)
        {
            if ((string?)envelope["type"] == "tool.register") s.Registration = envelope;
            if ((string?)envelope["type"] is "browser_task.progress" or "browser_task.finished"
                && (string?)envelope["data"]?["task_id"] is { } task && (string?)envelope["data"]?["state"] is { } state)
                s.Tasks[task] = state;
            s.Received.Add(envelope);
            if (s.Received.Count > 500) s.Received.RemoveAt(0);
        }
    }

    public async Task<bool> PushAsync(JsonObject envelope)
    {
        if (_socket is not { State: WebSocketState.Open }) return false;
        await SendAsync(envelope);
        return true;
    }

    async Task SendAsync(JsonNode envelope)
    {
        var socket = _socket ?? throw new InvalidOperationException("no client is connected");
        var bytes = System.Text.Encoding.UTF8.GetBytes(envelope.ToJsonString());
        await _send.WaitAsync();
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _send.Release(); }
    }
}

/// <summary>Seeded data: presets, lines, plans, gallery cases, contacts and scripts.</summary>
static class Seed
{
    public const long VideoMonthly = 20, ImageMonthly = 50;
    static readonly DateTimeOffset Day0 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static readonly Preset[] Presets =
    [
        new("preset-warm-female", "温柔女声", "female", "温柔、亲切", "客服、回访"),
        new("preset-steady-male", "沉稳男声", "male", "沉稳、可信", "通知、销售"),
        new("preset-bright-female", "活力女声", "female", "明快、有活力", "活动邀约、推广"),
    ];

    public static readonly Device[] Devices = [new("line-01", true), new("line-02", true), new("line-03", false)];

    public static readonly Plan[] Plans =
    [
        new(1, 11, "基础版", 4900, "CNY"),
        new(2, 21, "专业版", 19900, "CNY"),
    ];

    public static readonly GalleryItem[] Gallery =
    [
        new("template", 1, "video", "产品实拍开场 · 简约高级", "minimal_premium", "product_opening", 5, true, Day0, true, "files/placeholder"),
        new("template", 2, "video", "创意场景 · 温暖生活", "warm_lifestyle", "creative_scene", 10, true, Day0, false, "files/placeholder"),
        new("template", 3, "image", "科技风主图", "tech", "", null, true, Day0, false, "files/placeholder"),
    ];

    public static readonly Contact[] Contacts =
    [
        new(1, "张伟", "+8613800138001", false, true),
        new(2, "李娜", "+8613800138002", false, true),
        new(3, "王芳", "+8613800138003", true, false),
        new(4, "刘洋", "+8613800138004", false, false),
        new(5, "陈静", "+8613800138005", false, true),
        new(6, "杨磊", "+8613800138006", false, true),
    ];

    public static readonly Script[] Scripts =
    [
        new(1, "新品推广", "active", [new(11, 1, "published"), new(12, 2, "draft")]),
        new(2, "老客回访", "active", [new(21, 1, "published"), new(22, 2, "published")]),
        new(3, "活动邀约", "archived", [new(31, 1, "published")]),
    ];
}
