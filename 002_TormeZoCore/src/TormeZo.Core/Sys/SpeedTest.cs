namespace TormeZo.Core.Sys;

/// <summary>
/// Latency, download and upload speed test against Cloudflare's speed endpoints.
/// </summary>
public static class SpeedTest
{
    private const int PayloadBytes = 10 * 1024 * 1024;   // 10 MB down / 10 MB up

    /// <summary>The speed-test host (a setting of the agent).</summary>
    public static string Host { get; set; } = "https://speed.cloudflare.com";

    public static async Task<Dictionary<string, object?>> RunAsync(HttpClient http, CancellationToken ct)
    {
        var r = new Dictionary<string, object?> { ["status"] = "success", ["download_mbps"] = -1.0, ["upload_mbps"] = -1.0, ["latency_ms"] = -1L, ["data_used_mb"] = 0.0 };
        long used = 0;
        try
        {
            // latency: 3 round trips, report the middle one
            var lat = new List<long>();
            for (var i = 0; i < 3; i++)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using (await http.GetAsync($"{Host}/__down?bytes=0", ct)) lat.Add(sw.ElapsedMilliseconds);
            }
            lat.Sort();
            r["latency_ms"] = lat[1];

            // download: stream 10 MB, mbps = bytes*8/elapsed/1e6 at the end
            var dsw = System.Diagnostics.Stopwatch.StartNew();
            using (var res = await http.GetAsync($"{Host}/__down?bytes={PayloadBytes}", HttpCompletionOption.ResponseHeadersRead, ct))
            {
                res.EnsureSuccessStatusCode();
                await using var s = await res.Content.ReadAsStreamAsync(ct);
                var buf = new byte[81920];
                int n;
                while ((n = await s.ReadAsync(buf, ct)) > 0) used += n;
            }
            r["download_mbps"] = Mbps(used, dsw.Elapsed);

            // upload: one POST of zeros to Cloudflare's upload endpoint — 10 MB
            var payload = new byte[PayloadBytes];
            var usw = System.Diagnostics.Stopwatch.StartNew();
            using (var res = await http.PostAsync($"{Host}/__up", new ByteArrayContent(payload), ct)) res.EnsureSuccessStatusCode();
            used += PayloadBytes;
            r["upload_mbps"] = Mbps(PayloadBytes, usw.Elapsed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            r["status"] = "error";
            r["reason"] = ex.Message;
        }
        r["data_used_mb"] = Math.Round(used / 1048576.0, 1);
        r["tested_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return r;
    }

    public static double Mbps(long bytes, TimeSpan t) => t.TotalSeconds <= 0 ? -1.0 : Math.Round(bytes * 8 / t.TotalSeconds / 1_000_000, 1);
}
