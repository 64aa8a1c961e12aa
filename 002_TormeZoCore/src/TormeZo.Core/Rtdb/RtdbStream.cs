using System.Text;
using System.Text.Json.Nodes;

namespace TormeZo.Core.Rtdb;

/// <summary>
/// A Firebase REST stream of one location (Accept: text/event-stream). Keeps the watched value,
/// applies each put/patch at its path and raises <see cref="OnValue"/> with the whole current value.
/// Reconnects with back-off until the token ends.
/// </summary>
public sealed class RtdbStream
{
    // Firebase sends a keep-alive every 30 s; silence well past that means a dead connection.
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(90);
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly string _url;
    private readonly string _name;
    private JsonNode? _value;

    public event Action<JsonNode?>? OnValue;

    public RtdbStream(string url, string name)
    {
        _url = url;
        _name = name;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var delay = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (await ReadAsync(ct)) delay = TimeSpan.FromSeconds(1);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception e) { Log.Warn($"stream {_name}: {e.Message}"); }
            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { return; }
            delay = TimeSpan.FromSeconds(Math.Min(60, delay.TotalSeconds * 2));
        }
    }

    /// <summary>One connection; true when it delivered at least one event before it ended.</summary>
    private async Task<bool> ReadAsync(CancellationToken ct)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(Silence);
        using var req = new HttpRequestMessage(HttpMethod.Get, _url);
        req.Headers.Accept.ParseAdd("text/event-stream");
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, idle.Token);
        res.EnsureSuccessStatusCode();
        using var reader = new StreamReader(await res.Content.ReadAsStreamAsync(idle.Token), Encoding.UTF8);
        string? ev = null;
        var data = new StringBuilder();
        var delivered = false;
        while (await reader.ReadLineAsync(idle.Token) is { } line)
        {
            idle.CancelAfter(Silence);
            if (line.StartsWith("event:")) ev = line[6..].Trim();
            else if (line.StartsWith("data:")) data.Append(line[5..].TrimStart());
            else if (line.Length == 0 && ev != null)
            {
                delivered |= Handle(ev, data.ToString());
                ev = null;
                data.Clear();
            }
        }
        return delivered;
    }

    private bool Handle(string ev, string data)
    {
        switch (ev)
        {
            case "put":
            case "patch":
                var msg = JsonNode.Parse(data) as JsonObject;
                var path = msg?["path"]?.ToString() ?? "/";
                var value = msg?["data"]?.DeepClone();
                if (ev == "put") Set(path, value);
                else if (value is JsonObject children)
                    foreach (var (key, child) in children) Set(path.TrimEnd('/') + "/" + key, child?.DeepClone());
                OnValue?.Invoke(_value);
                return true;
            case "cancel":
            case "auth_revoked":
                // The server closed this location to us; reconnecting is the only way back.
                throw new InvalidOperationException($"{ev} {data}");
            default:
                return false; // keep-alive
        }
    }

    /// <summary>Firebase semantics: a value at a path below the root; null removes it.</summary>
    private void Set(string path, JsonNode? value)
    {
        var keys = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (keys.Length == 0) { _value = value; return; }
        if (_value is not JsonObject node) { if (value == null) return; _value = node = new JsonObject(); }
        foreach (var key in keys[..^1])
        {
            if (node[key] is not JsonObject next)
            {
                if (value == null) return;
                node[key] = next = new JsonObject();
            }
            node = next;
        }
        if (value == null) node.Remove(keys[^1]);
        else node[keys[^1]] = value;
    }
}
