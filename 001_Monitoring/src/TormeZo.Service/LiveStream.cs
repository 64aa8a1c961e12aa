using TormeZo.Core;

namespace TormeZo.Service;

/// <summary>start_stream / stop_stream: about one screenshot a second from the helper, written to
/// {dev}/stream/frame as base64 JPEG until stopped or a screenshot fails.</summary>
public sealed class LiveStream(Agent agent)
{
    private readonly object _gate = new();
    private CancellationTokenSource? _stop;
    private Task? _loop;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public string Start(CancellationToken ct)
    {
        lock (_gate)
        {
            if (_loop is { IsCompleted: false }) return "stream already running";
            _stop?.Dispose();
            _stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var stop = _stop.Token;
            _loop = Task.Run(() => RunAsync(stop));
            return "stream started";
        }
    }

    public async Task<string> StopAsync(CancellationToken ct)
    {
        Task loop;
        lock (_gate)
        {
            if (_loop is null || _loop.IsCompleted) return "stream not running";
            _stop!.Cancel();
            loop = _loop;
        }
        await loop.WaitAsync(ct);      // the loop finishes its current frame, then ends
        await agent.Db.PutAsync(agent.Dev + "/stream", new() { ["active"] = false, ["stopped_at"] = Now }, ct);
        Log.Info("live stream stopped");
        return "stream stopped";
    }

    private async Task RunAsync(CancellationToken stop)
    {
        var path = agent.Dev + "/stream";
        try
        {
            await agent.Db.PutAsync(path, new() { ["active"] = true, ["started_at"] = Now }, stop);
            Log.Info("live stream started");
            while (!stop.IsCancellationRequested)
            {
                var next = DateTime.UtcNow + TimeSpan.FromSeconds(1);
                // Not cancelled by stop: a request cut off mid-answer would leave that answer in
                // the pipe for the next request. Stop waits for this frame instead.
                var r = await agent.Helper.RequestAsync("screenshot", new() { ["max_width"] = "1280" },
                    ct: agent.StoppingToken);
                if (stop.IsCancellationRequested) return;
                if (!r.Ok || string.IsNullOrEmpty(r.Text))
                {
                    await End(r.Error ?? "empty screenshot");
                    return;
                }
                await agent.Db.PutAsync(path + "/frame", new() { ["data"] = r.Text, ["time"] = Now }, stop);
                var rest = next - DateTime.UtcNow;
                if (rest > TimeSpan.Zero) await Task.Delay(rest, stop);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { await End(e.Message); }

        async Task End(string error)
        {
            Log.Warn("live stream ended: " + error);
            try { await agent.Db.PutAsync(path, new() { ["active"] = false, ["error"] = error }, agent.StoppingToken); }
            catch (OperationCanceledException) { }
        }
    }
}
