using System.Net.Http.Json;
using TormeZo.Core;

namespace TormeZo.Service;

/// <summary>When the RTDB heartbeat keeps failing, the MDM API hears from the device
/// instead, so the dashboard can tell "RTDB unreachable" from "device offline".</summary>
public sealed class FirebaseFallback(Agent agent)
{
    // Touched only by the heartbeat loop: one call at a time.
    private int _failures;
    private DateTime _lastPostUtc = DateTime.MinValue;

    /// <summary>A heartbeat landed: ends a failure run (logged once).</summary>
    public void HeartbeatOk()
    {
        if (_failures == 0) return;
        Log.Info($"RTDB heartbeat back after {_failures} failure(s)");
        _failures = 0;
        _lastPostUtc = DateTime.MinValue;
    }

    /// <summary>A heartbeat failed. From the 3rd in a row, at most once a minute, POST it to
    /// the API. Never throws but for cancellation.</summary>
    public async Task HeartbeatFailedAsync(CancellationToken ct)
    {
        _failures++;
        // One or two misses are a blip; the API is not for those.
        if (_failures < 3 || DateTime.UtcNow - _lastPostUtc < TimeSpan.FromMinutes(1)) return;
        _lastPostUtc = DateTime.UtcNow;
        try
        {
            // agent.Http allows 10 min for downloads; a heartbeat must not hang that long.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            using var r = await agent.Http.PostAsJsonAsync(agent.Api + "/api/mdm/heartbeat", new Dictionary<string, object?>
            {
                ["mac"] = agent.Id.Mac,
                ["version"] = AgentInfo.Version,
                ["failures"] = _failures,
                ["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            }, cts.Token);
            Log.Warn($"RTDB heartbeat failed {_failures}x in a row - fallback heartbeat to the API: HTTP {(int)r.StatusCode}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { Log.Warn($"RTDB heartbeat failed {_failures}x in a row - fallback heartbeat failed too: {e.Message}"); }
    }
}
