using TormeZo.Core;
using TormeZo.Core.Health;
using TormeZo.Core.Identity;
using TormeZo.Core.Player;
using TormeZo.Core.Rtdb;
using TormeZo.Core.Sys;

namespace TormeZo.Service;

/// <summary>Writes what the dashboard shows about the device: the start record, the
/// heartbeat, device_data and network/info. Values are plain (strings, numbers, bools, null):
/// the RTDB gets flat snake_case keys, never tuples or NaN.</summary>
public sealed class Reporter(IRtdb db, DeviceIdentity id, HttpClient http)
{
    private string Dev => "mdm/devices/" + id.Mac;
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The start record; true when it landed (the caller retries until then).</summary>
    public Task<bool> PushStartRecordAsync(CancellationToken ct) =>
        db.PatchAsync(Dev, new Dictionary<string, object?>
        {
            ["monitoring_started_at"] = Now,
            ["monitoring_version"] = AgentInfo.Version,
            ["monitoring_version_code"] = AgentInfo.VersionCode,
            ["platform"] = "windows",
            ["boot_reason"] = Try("boot reason", () => EventLogs.BootReason(EventLogs.BootEvents()), "unknown"),
        }, ct);

    public Task<bool> HeartbeatAsync(CancellationToken ct) => db.PutAsync(Dev + "/heartbeat", Now, ct);

    /// <summary>device_data and network/info. Each reading stands alone: one that fails
    /// leaves its keys out (or null) and the rest still goes.</summary>
    public async Task PushDeviceDataAsync(CancellationToken ct)
    {
        // The slow network probes and the 1 s CPU sample run side by side.
        var cpuTask = SystemInfo.CpuUsagePercentAsync(TimeSpan.FromSeconds(1), ct);
        var qualityTask = NetInfo.QualityAsync(ct);
        var publicIpTask = NetInfo.PublicIpAsync(http, ct);
        var internetTask = NetInfo.InternetOkAsync(http, ct);

        var d = new Dictionary<string, object?>();
        var health = new HealthScore.Snapshot();

        Read("hardware", () =>
        {
            var hw = SystemInfo.Hardware();
            string H(string key) => hw.GetValueOrDefault(key) ?? "";
            d["manufacturer"] = H("manufacturer");
            d["model"] = SystemInfo.FriendlyModel(H("manufacturer"), H("model"), H("product"));
            d["serial"] = H("serial");
            d["cpu"] = H("cpu");
        });
        Read("os", () =>
        {
            var os = SystemInfo.Os();
            d["os_name"] = os.Name;
            d["os_edition"] = os.Edition;
            d["os_version"] = os.DisplayVersion;
            d["os_build"] = os.Ubr > 0 ? $"{os.Build}.{os.Ubr}" : os.Build;
            d["os_arch"] = os.Arch;
        });
        Read("memory", () =>
        {
            var (total, free) = SystemInfo.Memory();
            if (total == 0) return;                      // query failed: unknown, not "no RAM"
            d["ram_total_mb"] = (long)total;
            d["ram_free_mb"] = (long)free;
            health.RamFreeMb = (long)free;
        });
        Read("storage", () =>
        {
            var (total, free) = SystemInfo.SystemDrive();
            if (total <= 0) return;
            var percent = SystemInfo.Round1(100 * free / total);
            d["storage_total_gb"] = total;
            d["storage_free_gb"] = free;
            d["storage_free_percent"] = percent;
            d["storage_health"] = HealthScore.StorageHealth(percent);
            health.StorageFreePercent = percent;
        });
        Read("cpu temperature", () => d["cpu_temp_c"] = Known(health.CpuTemperatureC = SystemInfo.CpuTemperatureC()));
        Read("power", () =>
        {
            var (ac, battery, hasBattery) = SystemInfo.Power();
            d["ac_online"] = ac;
            d["battery_percent"] = battery;
            d["has_battery"] = hasBattery;
        });
        d["uptime_ms"] = SystemInfo.UptimeMs;
        health.UptimeHours = SystemInfo.UptimeMs / 3_600_000;
        Read("screen", () => d["screen_resolution"] = SystemInfo.ScreenResolution());
        Read("console user", () => d["console_user"] = SystemInfo.ConsoleUser());
        Read("network type", () => d["network_type"] = NetInfo.DeviceDataType(NetInfo.TypeOf(NetInfo.ActiveInterface())));
        Read("boot events", () =>
        {
            var boots = EventLogs.BootEvents();
            d["boot_reason"] = EventLogs.BootReason(boots);
            health.BootCount24h = EventLogs.BootCount(boots, DateTime.UtcNow.AddHours(-24));
            d["boot_count_24h"] = health.BootCount24h;
        });
        Read("player crashes", () =>
        {
            health.Crashes24h = EventLogs.AppCrashes24h(PlayerProbe.ProcessName + ".exe");
            d["player_crashes_24h"] = health.Crashes24h;
        });
        Read("time zone", () =>
        {
            var tz = TimeZoneInfo.Local;
            // The dashboard sets IANA names (set_timezone); Windows keeps its own ids.
            d["timezone"] = TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out var iana) ? iana : tz.Id;
            d["timezone_name"] = tz.DisplayName;
            d["time_format"] = TimeSettings.ReadTimeFormat();
        });
        Read("player", () =>
        {
            var status = PlayerStatusFileReader.Current();
            d["player_running"] = PlayerProbe.IsRunning();
            d["player_version"] = status?.Version;
            d["player_version_code"] = status?.VersionCode;
            d["player_audible"] = status?.Audible;
            d["player_renderer_crashes"] = status?.RendererCrashes;
            d["player_runtime_min"] = PlayerProbe.RuntimeMinutes(status, DateTime.UtcNow);
            // Names only, and whether a license is set - never the license itself.
            var account = PlayerControl.ReadAccount();
            d["player_device_name"] = account?.DeviceName;
            d["player_customer_name"] = account?.CustomerName;
            d["player_business_name"] = account?.BusinessName;
            d["player_first_name"] = account?.FirstName;
            d["player_last_name"] = account?.LastName;
            d["player_license_set"] = account?.License != null;
        });

        health.CpuUsagePercent = await TryAsync("cpu usage", () => cpuTask, -1, ct);
        d["cpu_usage"] = Known(health.CpuUsagePercent);
        (health.LatencyMs, health.PacketLossPercent) = await TryAsync("network quality", () => qualityTask, (-1L, -1.0), ct);
        d["latency_ms"] = Known(health.LatencyMs);
        d["packet_loss_percent"] = health.PacketLossPercent >= 0 ? health.PacketLossPercent : null;
        d["public_ip"] = await TryAsync("public ip", () => publicIpTask, null, ct);

        Read("health", () =>
        {
            var (score, status) = HealthScore.Compute(health);
            d["health_score"] = score;
            d["health_status"] = status;
        });
        d["monitoring_version"] = AgentInfo.Version;
        d["updated_at"] = Now;
        if (!await db.PutAsync(Dev + "/device_data", d, ct)) Log.Warn("device_data not written");

        var internet = await TryAsync<bool?>("internet check", async () => await internetTask, null, ct);
        var info = Try<Dictionary<string, object?>?>("network info", () => NetInfo.Collect(internet), null);
        if (info != null && !await db.PutAsync(Dev + "/network/info", info, ct)) Log.Warn("network/info not written");
    }

    /// <summary>The readers give -1 for "could not measure": that goes out as null.</summary>
    private static object? Known(long v) => v >= 0 ? v : null;

    private static void Read(string what, Action read)
    {
        try { read(); }
        catch (Exception e) { Log.Warn($"device_data {what}: {e.Message}"); }
    }

    private static T Try<T>(string what, Func<T> read, T fallback)
    {
        try { return read(); }
        catch (Exception e) { Log.Warn($"{what}: {e.Message}"); return fallback; }
    }

    private static async Task<T> TryAsync<T>(string what, Func<Task<T>> read, T fallback, CancellationToken ct)
    {
        try { return await read(); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { Log.Warn($"device_data {what}: {e.Message}"); return fallback; }
    }
}
