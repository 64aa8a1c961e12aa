// A stand-in for Firebase RTDB + the MDM API + the speed-test host, for runs and tests on this machine.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

/// <summary>A stand-in for the Firebase Realtime Database REST API (an in-memory JSON tree with
/// GET / event streams / PUT / PATCH / POST / DELETE on <c>/{path}.json</c>), the MDM API
/// (<c>/api/mdm/upload-url</c>, <c>/uploads/...</c>, <c>/api/mdm/heartbeat</c>) and the speed-test
/// host (<c>/__down</c>, <c>/__up</c>). Each built app has its own state, so tests can run several.</summary>
public static class RtdbStub
{
    static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(30);
    const long MaxDown = 100L << 20;

    /// <summary>Builds the app; pass <c>--urls http://127.0.0.1:0</c> for a free port (see <c>app.Urls</c> after start).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders(); // requests are printed below, one line each
        var app = builder.Build();
        var store = new Store();
        var uploads = new ConcurrentDictionary<string, (byte[] Body, string? Type)>();

        app.Use(async (ctx, next) =>
        {
            var r = ctx.Request;
            string extra = "";
            if (r.Path.StartsWithSegments("/uploads") || r.Path.StartsWithSegments("/__up"))
                extra = r.ContentLength is long n ? $" ({n} bytes)" : ""; // binary: size only
            else if (!HttpMethods.IsGet(r.Method) && !HttpMethods.IsHead(r.Method))
            {
                r.EnableBuffering(); // so the handler can read the body again
                var body = await new StreamReader(r.Body, Encoding.UTF8, false, 4096, leaveOpen: true).ReadToEndAsync();
                r.Body.Position = 0;
                extra = " " + (body.Length > 300 ? body[..300] + "…" : body);
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {r.Method} {r.Path}{r.QueryString}{extra}");
            await next();
        });

        app.MapPost("/api/mdm/upload-url", async (HttpRequest req) =>
        {
            var o = await ReadJson(req) as JsonObject;
            var url = $"{req.Scheme}://{req.Host}/uploads/" + string.Join('/', new[] { "mac", "folder", "fileName" }.Select(k => Uri.EscapeDataString(o?[k]?.ToString() ?? "")));
            return Results.Json(new { uploadUrl = url, fileUrl = url });
        });
        app.MapPut("/uploads/{**rest}", async (HttpRequest req) =>
        {
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            uploads[req.Path.Value!] = (ms.ToArray(), req.ContentType);
            return Results.Ok();
        });
        app.MapGet("/uploads/{**rest}", (HttpRequest req) => uploads.TryGetValue(req.Path.Value!, out var f)
            ? Results.Bytes(f.Body, f.Type ?? "application/octet-stream") : Results.NotFound());
        app.MapPost("/api/mdm/heartbeat", async (HttpRequest req) =>
        {
            if (await ReadJson(req) is not JsonObject o || o["mac"]?.ToString() is not { Length: > 0 } mac)
                return Results.BadRequest(new { error = "mac missing" });
            store.Write(["mdm", "fallback", mac], o);
            return Results.Json(new { ok = true });
        });

        app.MapGet("/__down", async (HttpContext ctx, long? bytes) =>
        {
            long left = Math.Clamp(bytes ?? 0, 0, MaxDown);
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength = left;
            var zeros = new byte[64 * 1024];
            for (; left > 0; left -= zeros.Length)
                await ctx.Response.Body.WriteAsync(zeros.AsMemory(0, (int)Math.Min(left, zeros.Length)), ctx.RequestAborted);
        });
        app.MapPost("/__up", async (HttpRequest req) =>
        {
            var (buf, total) = (new byte[64 * 1024], 0L);
            for (int n; (n = await req.Body.ReadAsync(buf, req.HttpContext.RequestAborted)) > 0;) total += n;
            return Results.Json(new { received = total });
        });

        // Everything else is the database: /{path}.json, "/.json" being the root.
        app.Map("/{**path}", ctx => Database(ctx, store, app.Lifetime.ApplicationStopping));
        return app;
    }

    static async Task Database(HttpContext ctx, Store store, CancellationToken stopping)
    {
        var (req, res) = (ctx.Request, ctx.Response);
        var path = req.Path.Value ?? "";
        if (!path.EndsWith(".json", StringComparison.Ordinal)) { res.StatusCode = 404; return; }
        string[] segs = path[..^5].Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (HttpMethods.IsGet(req.Method) && req.Headers.Accept.ToString().Contains("text/event-stream")) { await Stream(ctx, store, segs, stopping); return; }
        string answer;
        try
        {
            switch (req.Method)
            {
                case "GET": answer = store.Get(segs); break;
                case "DELETE": store.Write(segs, null); answer = "null"; break;
                case "PUT":
                    var value = await ReadJson(req);
                    if (segs.Length == 0 && value is not (null or JsonObject)) throw new JsonException("The root must be an object.");
                    answer = Store.Text(value); // before the write: the tree owns the node afterwards
                    store.Write(segs, value);
                    break;
                case "PATCH":
                    if (await ReadJson(req) is not JsonObject patch) throw new JsonException("PATCH needs an object.");
                    answer = Store.Text(patch);
                    store.Patch(segs, patch);
                    break;
                case "POST": answer = $"{{\"name\":\"{store.Push(segs, await ReadJson(req))}\"}}"; break;
                default: res.StatusCode = 405; return;
            }
        }
        catch (JsonException e)
        {
            res.StatusCode = 400;
            answer = JsonSerializer.Serialize(new { error = "Invalid data; couldn't parse JSON object. " + e.Message });
        }
        res.ContentType = "application/json; charset=utf-8";
        await res.WriteAsync(answer);
    }

    /// <summary>A Firebase REST event stream: the current value, then the new value after every write that touches it.</summary>
    static async Task Stream(HttpContext ctx, Store store, string[] segs, CancellationToken stopping)
    {
        var sub = new Sub(segs, Channel.CreateUnbounded<string>(new() { SingleReader = true }));
        store.Subscribe(sub);
        // Ends when the client leaves or the app stops (so StopAsync need not wait for open streams).
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
        var ct = cts.Token;
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        try
        {
            while (true)
            {
                using var tick = CancellationTokenSource.CreateLinkedTokenSource(ct);
                tick.CancelAfter(KeepAlive);
                string msg;
                try { msg = await sub.Events.Reader.ReadAsync(tick.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { msg = "event: keep-alive\ndata: null\n\n"; }
                await ctx.Response.WriteAsync(msg, ct);
                await ctx.Response.Body.FlushAsync(ct);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException) { }
        finally { store.Unsubscribe(sub); }
    }

    static async Task<JsonNode?> ReadJson(HttpRequest req) => JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync());

    sealed record Sub(string[] Path, Channel<string> Events);

    /// <summary>The tree and its subscribers; one lock keeps writes and the events they cause in order.</summary>
    sealed class Store
    {
        static readonly JsonSerializerOptions Opts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        const string PushChars = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
        readonly object _lock = new();
        readonly List<Sub> _subs = [];
        readonly int[] _pushRand = new int[12];
        JsonObject _root = new();
        long _lastPush;

        public static string Text(JsonNode? n) => n?.ToJsonString(Opts) ?? "null";
        public string Get(string[] segs) { lock (_lock) return Text(Find(segs)); }
        public void Write(string[] segs, JsonNode? value) { lock (_lock) { Set(segs, value); Notify(segs); } }
        public void Unsubscribe(Sub s) { lock (_lock) _subs.Remove(s); }
        public void Subscribe(Sub s) { lock (_lock) { _subs.Add(s); s.Events.Writer.TryWrite(PutEvent(s.Path)); } }

        public void Patch(string[] segs, JsonObject values)
        {
            lock (_lock)
            {
                // Keys may be multi-level ("a/b"), as Firebase allows in an update.
                var paths = values.Select(p => (string[])[.. segs, .. p.Key.Split('/', StringSplitOptions.RemoveEmptyEntries)]).ToList();
                foreach (var (path, (_, v)) in paths.Zip(values)) Set(path, v?.DeepClone());
                Notify([.. paths]);
            }
        }

        public string Push(string[] segs, JsonNode? value) { lock (_lock) { string[] at = [.. segs, NewPushId()]; Set(at, value); Notify(at); return at[^1]; } }

        string PutEvent(string[] segs) => $"event: put\ndata: {{\"path\":\"/\",\"data\":{Text(Find(segs))}}}\n\n";

        /// <summary>One event per stream whose path lies above or below any written path.</summary>
        void Notify(params string[][] written)
        {
            static bool Related(string[] a, string[] b) => a.AsSpan(0, Math.Min(a.Length, b.Length)).SequenceEqual(b.AsSpan(0, Math.Min(a.Length, b.Length)));
            foreach (var s in _subs)
                if (written.Any(w => Related(s.Path, w))) s.Events.Writer.TryWrite(PutEvent(s.Path));
        }

        JsonNode? Find(string[] segs)
        {
            JsonNode? cur = _root;
            foreach (var s in segs)
                cur = cur is JsonObject o ? o[s] : cur is JsonArray a && int.TryParse(s, out var i) && i >= 0 && i < a.Count ? a[i] : null;
            return cur;
        }

        void Set(string[] segs, JsonNode? value)
        {
            value = Clean(value);
            if (segs.Length == 0) { _root = value as JsonObject ?? new(); return; }
            if (value is null) { Remove(segs); return; }
            var cur = _root;
            foreach (var s in segs[..^1])
                cur = cur[s] as JsonObject ?? (JsonObject)(cur[s] = new JsonObject());
            cur[segs[^1]] = value;
        }

        /// <summary>Removes a value and, as Firebase does, every parent left without children.</summary>
        void Remove(string[] segs)
        {
            var chain = new List<JsonObject> { _root };
            foreach (var s in segs[..^1])
                if (chain[^1][s] is JsonObject o) chain.Add(o); else return;
            chain[^1].Remove(segs[^1]);
            for (int i = chain.Count - 1; i > 0 && chain[i].Count == 0; i--) chain[i - 1].Remove(segs[i - 1]);
        }

        /// <summary>Firebase stores no nulls and no empty objects: drop them from a value being written.</summary>
        static JsonNode? Clean(JsonNode? n)
        {
            if (n is JsonArray a) { foreach (var item in a) Clean(item); return a; }
            if (n is not JsonObject o) return n;
            foreach (var k in o.Select(p => p.Key).ToList())
                if (Clean(o[k]) is null) o.Remove(k);
            return o.Count == 0 ? null : o;
        }

        /// <summary>Firebase-style push id: 8 chars of ms time, then 12 random chars bumped within one ms, so ids sort by time.</summary>
        string NewPushId()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            int i = _pushRand.Length - 1;
            if (now != _lastPush) for (_lastPush = now; i >= 0; i--) _pushRand[i] = Random.Shared.Next(64);
            else { for (; i >= 0 && _pushRand[i] == 63; i--) _pushRand[i] = 0; if (i >= 0) _pushRand[i]++; }
            var c = new char[20];
            for (int j = 7; j >= 0; j--, now /= 64) c[j] = PushChars[(int)(now % 64)];
            for (int j = 0; j < 12; j++) c[8 + j] = PushChars[_pushRand[j]];
            return new string(c);
        }
    }
}
