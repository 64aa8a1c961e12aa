using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeZo.Core.Rtdb;

/// <summary>The RTDB over Firebase REST: one JSON document per request at {base}/{path}.json.</summary>
public sealed class RtdbClient : IRtdb
{
    // Compact on the wire; relaxed escaping keeps non-ASCII text readable in the console.
    private static readonly JsonSerializerOptions Wire = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _base;

    public RtdbClient(string baseUrl) => _base = baseUrl.TrimEnd('/');

    public string Url(string path) => $"{_base}/{path.Trim('/')}.json";

    public async Task<JsonNode?> GetAsync(string path, CancellationToken ct)
    {
        using var res = await _http.GetAsync(Url(path), ct);
        res.EnsureSuccessStatusCode();
        return JsonNode.Parse(await res.Content.ReadAsStringAsync(ct));
    }

    public Task<bool> PutAsync(string path, object? value, CancellationToken ct) => SendAsync(HttpMethod.Put, path, value, ct);

    public Task<bool> PutAsync(string path, Dictionary<string, object?> value, CancellationToken ct) =>
        SendAsync(HttpMethod.Put, path, value, ct);

    public Task<bool> PatchAsync(string path, Dictionary<string, object?> values, CancellationToken ct) =>
        SendAsync(HttpMethod.Patch, path, values, ct);

    public Task<bool> PostAsync(string path, Dictionary<string, object?> value, CancellationToken ct) =>
        SendAsync(HttpMethod.Post, path, value, ct);

    public Task<bool> DeleteAsync(string path, CancellationToken ct) => SendAsync(HttpMethod.Delete, path, null, ct);

    private async Task<bool> SendAsync(HttpMethod method, string path, object? value, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(method, Url(path));
            if (method != HttpMethod.Delete)
                req.Content = new StringContent(JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), Wire),
                    Encoding.UTF8, "application/json");
            using var res = await _http.SendAsync(req, ct);
            if (res.IsSuccessStatusCode) return true;
            Log.Warn($"rtdb {method} {path}: {(int)res.StatusCode} {res.ReasonPhrase}");
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            Log.Warn($"rtdb {method} {path}: {e.Message}");
            return false;
        }
    }
}
