using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using TormeZo.Core;
using TormeZo.Core.Commands;
using TormeZo.Core.Sys;

namespace TormeZo.Service;

public static partial class CommandHandlers
{
    /// <summary>Additional command handlers, registered into a CommandDispatcher. Every shell-out
    /// here uses exe paths rooted at System32 so the service doesn't depend on PATH.</summary>
    public static void Register(CommandDispatcher d, Agent a)
    {
        // ── Stream ──
        d.Register("start_stream", (c, ct) => Task.FromResult(a.Stream.Start(a.StoppingToken)));
        d.Register("stop_stream", (c, ct) => a.Stream.StopAsync(ct));

        // ── Volume / mute / time / diag / data usage ──
        // Volume & mute go through Core Audio directly; the helper is the fallback if Core
        // Audio is unavailable.
        d.Register("volume_up", (c, ct) => Volume(a, +10, "up", ct));
        d.Register("volume_down", (c, ct) => Volume(a, -10, "down", ct));
        d.Register("mute", async (c, ct) =>
        {
            try
            {
                var before = Audio.Read();
                if (before.HasDevice && Audio.SetMute(!before.Muted))
                {
                    await a.PushAudioAsync(ct);
                    return before.Muted ? "unmuted" : "muted";
                }
            }
            catch (Exception ex)
            {
                Log.Warn("mute via Core Audio: " + ex.Message);
            }
            var r = await a.Helper.RequestAsync("volume", new() { ["action"] = "mute" }, ct: ct);
            return r.Ok ? r.Text : "error: " + r.Error;
        });
        d.Register("set_timezone", async (c, ct) =>
        {
            // Push device data so the change shows up immediately.
            var result = await TimeSettings.SetTimeZoneAsync(c.Arg(0), ct);
            if (!result.StartsWith("error")) _ = a.Reporter.PushDeviceDataAsync(ct);
            return result;
        });
        d.Register("set_time_format", (c, ct) => Task.FromResult(TimeSettings.SetTimeFormat(c.Arg(0))));
        d.Register("diag", async (c, ct) =>
        {
            var id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            var r = await Diag.RunAsync(id, c.Arg(0), ct);
            await a.Db.PutAsync(a.Dev + "/diag_result", r, ct);
            return $"exit {r["exit"]}";
        }, TimeSpan.FromSeconds(45));
        d.Register("hw_fingerprint", async (c, ct) =>
        {
            var fp = await Task.Run(HwFingerprint.Collect, ct);
            await a.Db.PutAsync(a.Dev + "/hw_fingerprint", fp, ct);
            return $"hw_hash {fp["hw_hash"]}";
        });
        d.Register("run_speedtest", async (c, ct) =>
        {
            await a.Db.PutAsync(a.Dev + "/speed_test", new() {
                ["status"] = "running", ["started_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, ct);
            var result = await SpeedTest.RunAsync(a.Http, ct);
            await a.Db.PutAsync(a.Dev + "/speed_test", result, ct);
            return result["status"].ToString() == "success"
                ? $"down {result["download_mbps"]} / up {result["upload_mbps"]} Mbps"
                : $"error: {result.GetValueOrDefault("reason")}";
        }, TimeSpan.FromMinutes(3));
        d.Register("data_usage", async (c, ct) => await a.PushDataUsageAsync(ct));
        d.Register("free_space", (c, ct) => Task.Run(FreeSpace.Run, ct), TimeSpan.FromMinutes(10));

        // ── Download / bugreport / rotate ──
        d.Register("download", (c, ct) => DownloadAsync(a, c, ct), TimeSpan.FromMinutes(30));
        d.Register("bugreport", (c, ct) => BugReportAsync(a, ct), TimeSpan.FromMinutes(5));
        d.Register("rotate", async (c, ct) =>
        {
            var r = await a.Helper.RequestAsync("rotate", new()
            {
                ["degrees"] = c.Arg(0, "0"),
                ["all"] = c.Arg(1, "all") == "primary" ? "false" : "true",
            }, TimeSpan.FromSeconds(20), ct);
            a.PushDisplaysAsync(ct);
            return r.Ok ? r.Text : "error: " + r.Error;
        });

        // ── Windows Update ──
        d.Register("wu_scan", async (c, ct) => await a.ScanWindowsUpdateAsync(ct), TimeSpan.FromMinutes(10));
        d.Register("wu_install", (c, ct) => Task.FromResult(a.StartWindowsUpdateInstall(c.Arg(0) == "all")));
        d.Register("wu_active_hours", (c, ct) => Task.FromResult(
            WindowsUpdate.SetActiveHours(c.IntArg(0, 7), c.IntArg(1, 23))));

        // ── Security ──
        d.Register("security", async (c, ct) => { await a.PushSecurityAsync(ct); return "security status updated"; });
    }

    /// <summary>Core Audio first; helper only if that's unavailable.</summary>
    private static async Task<string> Volume(Agent a, int delta, string action, CancellationToken ct)
    {
        try
        {
            if (Audio.Step(delta))
            {
                await a.PushAudioAsync(ct);
                return $"volume {Audio.Read().Percent}%";
            }
        }
        catch (Exception ex)
        {
            Log.Warn("volume via Core Audio: " + ex.Message);
        }
        var r = await a.Helper.RequestAsync("volume", new() { ["action"] = action }, ct: ct);
        return r.Ok ? r.Text : "error: " + r.Error;
    }

    private static async Task<string> DownloadAsync(Agent a, Command c, CancellationToken ct)
    {
        var url = c.Arg(0);
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https")
            return "error: https URL required";
        var dest = FileDestination.Resolve(c.Arg(1), Path.GetFileName(uri.LocalPath));
        if (dest == null) return "error: destination must be under C:\\Users\\Public or %ProgramData%\\DRATANO\\files";
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        using (var res = await a.Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            res.EnsureSuccessStatusCode();
            await using var src = await res.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(dest);
            await src.CopyToAsync(dst, ct);
        }
        var size = new FileInfo(dest).Length;
        await a.Db.PatchAsync(a.Dev, new()
        {
            ["last_file"] = dest,
            ["last_file_type"] = Path.GetExtension(dest).TrimStart('.'),
            ["last_file_time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        }, ct);
        return $"downloaded {size / 1024} KB to {dest}";
    }

    private static async Task<string> BugReportAsync(Agent a, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            void add(string name, string text)
            {
                var e = zip.CreateEntry(name, CompressionLevel.Optimal);
                using var w = new StreamWriter(e.Open(), new UTF8Encoding(false));
                w.Write(text);
            }
            add("monitoring.log", Log.Tail(5000));
            add("eventlog.txt", EventLogs.Export(1000));
            add("device.json", JsonSerializer.Serialize(new
            {
                mac = a.Id.Mac,
                version = AgentInfo.Version,
                os = SystemInfo.Os(),
                hardware = HwFingerprint.Collect(),
                network = NetInfo.Collect(),
                security = SecurityStatus.Collect(),
                audio = Audio.Read(),
            }, new JsonSerializerOptions { WriteIndented = true }));
            add("systeminfo.txt", await RunAsync("systeminfo.exe", "", ct));
            add("ipconfig.txt", await RunAsync("ipconfig.exe", "/all", ct));
            add("powercfg.txt", await RunAsync("powercfg.exe", "/requests", ct));
            if (File.Exists(Paths.PlayerStatus)) zip.CreateEntryFromFile(Paths.PlayerStatus, "player/status.json");
            if (Directory.Exists(Paths.PlayerLogs))
                foreach (var f in new DirectoryInfo(Paths.PlayerLogs).GetFiles("*.log")
                    .OrderByDescending(f => f.LastWriteTimeUtc).Take(3))
                {
                    try
                    {
                        using var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                        var e = zip.CreateEntry("player/" + f.Name, CompressionLevel.Optimal);
                        await using var dst = e.Open();
                        await src.CopyToAsync(dst, ct);
                    }
                    catch { /* open log held by player */ }
                }
        }
        var bytes = ms.ToArray();
        if (bytes.Length > 19 * 1024 * 1024) return "error: bug report larger than 19 MB";
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var url = await a.Uploader.PutAsync(a.Id.Mac, "logs", $"bugreport_{now}.zip", "application/zip", bytes, ct);
        await a.Db.PatchAsync(a.Dev, new() { ["last_bugreport"] = url, ["last_bugreport_time"] = now }, ct);
        return $"bug report uploaded ({bytes.Length / 1024} KB)";
    }

    private static async Task<string> RunAsync(string exe, string args, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe), args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using var p = Process.Start(psi)!;
            using var stop = ct.Register(() => { try { p.Kill(true); } catch { } });   // a cancelled report leaves no tool behind
            var output = await p.StandardOutput.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            return output;
        }
        catch (Exception ex) { return $"({exe} failed: {ex.Message})"; }
    }
}
