/*
 * Runs as a hosted background service that reports this device's state to a remote database tree
 * and carries out commands read from it. The constructor builds the clients from environment
 * settings. ExecuteAsync pushes a start record and then runs many periodic loops and watched-field
 * streams side by side until the stopping token fires. Stream values reach their handlers on pool
 * threads, while command values pass through an unbounded channel to a single worker that claims,
 * parses, dispatches and writes feedback. The loops share persisted AgentState, a kiosk semaphore,
 * interlocked Windows Update flags and a cached watch list; StopAsync records the stop time and
 * disposes the helper host.
 */
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using TormeZo.Core;
using TormeZo.Core.Apps;
using TormeZo.Core.Commands;
using TormeZo.Core.Identity;
using TormeZo.Core.Ipc;
using TormeZo.Core.Net;
using TormeZo.Core.Rtdb;
using TormeZo.Core.Sys;
using TormeZo.Core.Upload;
using TormeZo.Core.Session;

namespace TormeZo.Service;

/// <summary>The monitoring agent.</summary>
public sealed class Agent : BackgroundService
{
    public DeviceIdentity Id { get; }
    public IRtdb Db { get; }
    public HttpClient Http { get; }
    public MdmUploader Uploader { get; }
    public HelperHost Helper { get; }
    public AppInstaller Installer { get; }
    public Reporter Reporter { get; }
    public AgentState State { get; }
    public LiveStream Stream { get; }
    public NetConfig Net { get; }
    public FirebaseFallback Fallback { get; }
    /// <summary>
    /// Assigned at the start of ExecuteAsync and holds the default token before that;
    /// StartWindowsUpdateInstall reads it because its background work is not started from any loop.
    /// </summary>
    public CancellationToken StoppingToken { get; private set; }
    /// <summary>The MDM API base (TORMEZO_API_URL).</summary>
    public string Api { get; }

    /// <summary>
    /// Root path of every per-device read and write; it is rebuilt from Id.Mac on each access.
    /// </summary>
    public string Dev => "mdm/devices/" + Id.Mac;
    private readonly CommandDispatcher _dispatcher;
    /// <summary>
    /// Stays false until an apply succeeds or an off-while-off request is published, so the first
    /// kiosk_mode value after a restart is applied even when it equals the persisted state.
    /// </summary>
    private bool _kioskApplied;
    private readonly SemaphoreSlim _kioskGate = new(1, 1);   // one kiosk apply at a time
    /// <summary>
    /// Unbounded, so TryWrite in the stream callback never refuses a command for lack of capacity.
    /// </summary>
    private readonly Channel<string> _commands = Channel.CreateUnbounded<string>();
    /// <summary>
    /// Maximum count 1, so several RequestAppList pokes before the loop wakes collapse into one
    /// early pass.
    /// </summary>
    private readonly SemaphoreSlim _appListNow = new(0, 1);
    /// <summary>
    /// Serializes the load, accumulate and save of the local usage store, because the hourly loop
    /// and outside callers of the public PushDataUsageAsync can overlap.
    /// </summary>
    private readonly object _usageGate = new();
    /// <summary>
    /// Last angle the helper confirmed; a repeat of that angle is skipped without a helper call.
    /// </summary>
    private int? _lastRotation;
    /// <summary>
    /// 0 means idle and 1 means an install task is running; it is set and cleared only through
    /// Interlocked.Exchange.
    /// </summary>
    private int _wuInstalling;                  // interlocked guard
    /// <summary>
    /// Kept so every later scan, which replaces the whole windows_update node, can republish it
    /// under "install".
    /// </summary>
    private Dictionary<string, object> _wuInstallStatus;  // last install status
    /// <summary>
    /// Public so other code can set it; StartWindowsUpdateInstall reads it with Volatile.Read and
    /// refuses to start while it is 1.
    /// </summary>
    public int UpgradeFinalizing;               // set while a Windows upgrade is being finalized -
                                                // no new install is started then
    private HashSet<string> _watch;
    /// <summary>
    /// MinValue makes the first PushAppListAsync call fetch the watch list.
    /// </summary>
    private DateTime _watchAtUtc = DateTime.MinValue;

    public Agent()
    {
        Log.Info($"===== TormeZo {AgentInfo.Version} ({AgentInfo.VersionCode}) starting =====");
        // Identity is loaded first because the log line, Reporter, Net and Dev all depend on it.
        Id = DeviceIdentity.Load();
        // Only the first eight characters of the uid are logged.
        Log.Info($"device {Id.Mac} (uid {Id.DeviceUid[..8]}…)");
        // The backend addresses are settings, read here only.
        Api = Environment.GetEnvironmentVariable("TORMEZO_API_URL") ?? "https://api.example";
        // SpeedTest.Host is static and keeps its current value when the variable is unset.
        SpeedTest.Host = Environment.GetEnvironmentVariable("TORMEZO_SPEEDTEST_URL") ?? SpeedTest.Host;
        Db = new RtdbClient(Environment.GetEnvironmentVariable("TORMEZO_RTDB_URL") ?? "https://monitoring-db.example");
        // This one client is shared by the uploader, installer and reporter, so the ten-minute
        // timeout applies to all of their requests.
        Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("TormeZoWindows/" + AgentInfo.Version);
        Uploader = new MdmUploader(Http, Api + "/api/mdm/upload-url");
        Helper = new HelperHost();
        Installer = new AppInstaller(Http);
        Reporter = new Reporter(Db, Id, Http);
        State = AgentState.Load();
        // Stream and Fallback receive the agent itself while Net and _dispatcher are still
        // unassigned.
        Stream = new LiveStream(this);
        Fallback = new FirebaseFallback(this);
        Net = new NetConfig(Db, Id.Mac, DeviceKey.Load());
        // Handlers are built and then both handler sets are registered on the same dispatcher, all
        // before ExecuteAsync can start the command worker.
        _dispatcher = CommandHandlers.Build(this);
        CommandHandlers.Register(_dispatcher, this);
        LicenseHandlers.Register(_dispatcher, this);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yielding first lets BackgroundService.StartAsync return to the host before the blocking
        // start-up work below runs.
        await Task.Yield();
        // Set before any loop starts, so a Windows Update install triggered by a command gets the
        // real stopping token.
        StoppingToken = ct;

        // Start record first (retried until it lands).
        await RetryUntilAsync(() => Reporter.PushStartRecordAsync(ct), "start record", ct);
        // A failure here is only logged, and start-up continues.
        try { await Net.PublishCapsAsync(ct); }
        catch (Exception e) { Log.Warn("net caps: " + e.Message); }
        // Runs once, after the start record and before any loop.
        await SelfUpdate.MarkDoneAsync(this, ct);

        // Every loop and stream starts now and runs concurrently; Loop swallows its own
        // cancellation, so WhenAll finishes once the token fires and the streams return.
        var loops = new List<Task>
        {
            // heartbeat 10 s + fallback on failure
            Loop("heartbeat", TimeSpan.Zero, TimeSpan.FromSeconds(10), async t =>
            {
                // Each heartbeat result is forwarded to the fallback, which is told of both
                // successes and failures.
                var ok = await Reporter.HeartbeatAsync(t);
                if (ok) Fallback.HeartbeatOk();
                else await Fallback.HeartbeatFailedAsync(t);
                return ok;
            }, ct),
            // keep awake 20 s after start, then every 6 h
            Loop("keep_awake", TimeSpan.FromSeconds(20), TimeSpan.FromHours(6), Kiosk.KeepAwakeAsync, ct),
            // kiosk enforcement 1 min after start, then every 10 min
            Loop("kiosk", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10), async t =>
            {
                // Re-enforced only while the persisted state asks for kiosk; ApplyKioskAsync(true)
                // returns early if State.Kiosk has since turned false.
                if (State.Kiosk) await ApplyKioskAsync(true, t);
                return true;
            }, ct),
            // kiosk_mode live stream
            FieldStream("kiosk_mode", v => OnKioskModeAsync(v, ct), ct),
            // device_data 5 s after start, then every 10 min
            Loop("device_data", TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(10), async t =>
            {
                await Reporter.PushDeviceDataAsync(t);
                return true;
            }, ct),
            // app_list
            AppListLoop(ct),
            // command stream + worker
            CommandStreamAsync(ct),
            CommandWorkerAsync(ct),
            // helper maintenance
            Loop("helper", TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), HelperTickAsync, ct),
            // local player watchdog
            Loop("player", TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20), t => PlayerWatchdog.TickAsync(this, t), ct),
            // self-update poll
            Loop("self_update", TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(30), t => SelfUpdate.CheckAsync(this, t), ct),
            StoreStream($"mdm/app_store/{AgentInfo.StoreKey("net.dratano.windows.monitoring")}/latestVersionCode", "latest",
                v => SelfUpdate.OnLatestChangedAsync(this, v is JsonValue jv && int.TryParse(jv.ToString(), out var c) ? c : null, ct), ct),
            // player app auto-update
            StoreStream($"mdm/app_store/{AgentInfo.StoreKey("net.dratano.windows")}/latestVersionCode", "player_latest",
                v => PlayerUpdate.OnLatestChangedAsync(this, v is JsonValue jv && int.TryParse(jv.ToString(), out var c) ? c : null, ct), ct),
            Loop("player_update", TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(15), t => PlayerUpdate.CheckAsync(this, t), ct),
            // speaker + monitors 40 s after start, then every 10 min
            Loop("audio_displays", TimeSpan.FromSeconds(40), TimeSpan.FromMinutes(10), async t =>
            {
                await PushAudioAsync(t);
                await PushDisplaysAsync(t);
                return true;
            }, ct),
            // data_usage – 1 min after start, then every hour
            Loop("data_usage", TimeSpan.FromMinutes(1), TimeSpan.FromHours(1), async t =>
            {
                await PushDataUsageAsync(t);
                return true;
            }, ct),
            // security telemetry 3 min after start, then every hour
            Loop("security", TimeSpan.FromMinutes(3), TimeSpan.FromHours(1), async t =>
            {
                await PushSecurityAsync(t);
                return true;
            }, ct),
            // hardware fingerprint (once a day)
            Loop("hw_fingerprint", TimeSpan.FromMinutes(2), TimeSpan.FromDays(1), async t =>
            {
                // Collect is synchronous, so it runs on the thread pool instead of blocking the
                // loop.
                await Db.PutAsync(Dev + "/hw_fingerprint",
                    await Task.Run(HwFingerprint.Collect, t), t);
                return true;
            }, ct),
            // Windows Update every few hours
            Loop("windows_update", TimeSpan.FromMinutes(5), TimeSpan.FromHours(6), async t =>
            {
                await ScanWindowsUpdateAsync(t);
                return true;
            }, ct),
            // Net Settings requests
            FieldStream("net_request", v => Net.OnRequestAsync(v, ct), ct),
            // volume + display rotation
            FieldStream("volume_level", v => OnVolumeLevelAsync(v, ct), ct),
            FieldStream("rotation_lock", v => OnRotationAsync(v?.ToString() == "landscape" ? 0 : null, ct), ct),
            FieldStream("display_rotation", v =>
                OnRotationAsync(int.TryParse(v?.ToString(), out var d) ? d : null, ct), ct),
        };
        // Completes only when every loop has ended, which normally happens at cancellation.
        await Task.WhenAll(loops);
    }

    /// <summary>Retry until it succeeds (start record).</summary>
    private static async Task RetryUntilAsync(Func<Task<bool>> f, string what, CancellationToken ct)
    {
        // Backoff doubles from 5 s and caps at 60 s: 5, 10, 20, 40, 60, 60 and so on.
        var delay = TimeSpan.FromSeconds(5);
        while (!ct.IsCancellationRequested)
        {
            // A false result and a non-cancellation exception both lead to another attempt.
            try { if (await f()) return; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception e) { Log.Warn($"{what}: {e.Message}"); }
            // If the token fires during this delay, the OperationCanceledException escapes to
            // ExecuteAsync.
            await Task.Delay(delay, ct);
            delay = TimeSpan.FromSeconds(Math.Min(60, delay.TotalSeconds * 2));
        }
    }

    /// <summary>A periodic task that logs-and-continues on errors.</summary>
    private static async Task Loop(string name, TimeSpan first, TimeSpan every,
        Func<CancellationToken, Task<bool>> tick, CancellationToken ct)
    {
        try
        {
            // A zero first delay, as the heartbeat uses, runs the first tick at once.
            await Task.Delay(first, ct);
            while (!ct.IsCancellationRequested)
            {
                // A failing tick is logged and retried after the normal interval, with no backoff;
                // the bool result is not examined.
                try { await tick(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception e) { Log.Error($"{name} loop", e); }
                // The interval is counted from the end of a tick, so the real period is the tick's
                // duration plus every.
                await Task.Delay(every, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>A watched command field; <paramref name="onChange"/>
    /// is invoked off the stream thread, one change at a time.</summary>
    private Task FieldStream(string field, Func<JsonNode, Task> onChange, CancellationToken ct)
    {
        // Watches the single child Dev/field.
        var stream = new RtdbStream(Db.Url(Dev + "/" + field), field);
        // One gate per field: handlers for the same field never overlap, while different fields
        // run independently.
        var gate = new SemaphoreSlim(1, 1);
        stream.OnValue += v =>
        {
            // Cloned so the handler owns a node that does not depend on the stream's own instance.
            var copy = v?.DeepClone();
            // Task.Run lets the stream callback return at once while a slow handler runs.
            _ = Task.Run(async () =>
            {
                await gate.WaitAsync(ct);
                try { await onChange(copy); }
                catch (Exception e) when (e is not OperationCanceledException) { Log.Error(field + " handler", e); }
                finally { gate.Release(); }
            }, ct);
        };
        return stream.RunAsync(ct);
    }

    /// <summary>A persistent stream of a STORE key (mdm/app_store/…).</summary>
    private Task StoreStream(string path, string name, Func<JsonNode, Task> onChange, CancellationToken ct)
    {
        // Unlike FieldStream there is no gate, so successive store values can be handled
        // concurrently.
        var stream = new RtdbStream(Db.Url(path), name);
        stream.OnValue += v =>
        {
            var copy = v?.DeepClone();
            _ = Task.Run(async () =>
            {
                try { await onChange(copy); }
                catch (Exception e) when (e is not OperationCanceledException) { Log.Error(name + " handler", e); }
            }, ct);
        };
        return stream.RunAsync(ct);
    }

    /// <summary>volume_level: set the Windows volume, 0–100 clamp, device must exist.</summary>
    private async Task OnVolumeLevelAsync(JsonNode? v, CancellationToken ct)
    {
        // A value that is not a JSON value or does not parse as an integer is ignored.
        if (v is not JsonValue jv || !int.TryParse(jv.ToString(), out var percent)) return;
        // Out-of-range requests are clamped: 150 becomes 100 and -5 becomes 0.
        percent = Math.Clamp(percent, 0, 100);
        var now = Audio.Read();
        // Nothing is set or published when there is no audio device or the level already matches.
        if (!now.HasDevice || now.Percent == percent) return;
        try
        {
            Audio.SetPercent(percent);
            Log.Info($"volume_level {now.Percent} -> {percent} %");
            // Republishes the audio node so the new level is visible at once, without waiting for
            // the ten-minute loop.
            await PushAudioAsync(ct);
        }
        catch (Exception e) { Log.Warn("volume_level: " + e.Message); }
    }

    /// <summary>kiosk_mode stream: applies and persists the requested kiosk state; OFF while
    /// already off ⇒ only kiosk_state=off is published. State survives restarts.</summary>
    private async Task OnKioskModeAsync(JsonNode? v, CancellationToken ct)
    {
        if (v == null) return;
        // Only a JSON boolean true means on; false, a number or a string such as "true" all count
        // as off.
        var on = v is JsonValue jv && jv.TryGetValue<bool>(out var b) && b;
        // Once a state has been applied, a repeat of the same value is ignored.
        if (on == State.Kiosk && _kioskApplied) return;
        // Turning off a kiosk that is already off only publishes "off" and does not call
        // Kiosk.Apply.
        if (!on && !State.Kiosk)
        {
            await Db.PatchAsync(Dev, new Dictionary<string, object?>
            { ["kiosk_state"] = "off", ["kiosk_state_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, ct);
            _kioskApplied = true;
            return;
        }
        // Persisted before applying, so the periodic kiosk loop and later restarts follow the new
        // request even if this apply fails.
        State.Kiosk = on;
        State.Save();
        await ApplyKioskAsync(on, ct);
    }

    private async Task ApplyKioskAsync(bool on, CancellationToken ct)
    {
        // Serializes stream-driven and periodic applies, so Kiosk.Apply never runs twice at once.
        await _kioskGate.WaitAsync(ct);
        try
        {
            if (on != State.Kiosk) return;   // a newer kiosk_mode came in while this one waited
            var state = Kiosk.Apply(on);
            // A result starting with "failed" leaves _kioskApplied false, so the same request
            // arriving again is retried; kiosk_state collapses to "failed" while
            // kiosk_state_detail keeps the full text.
            _kioskApplied = !state.StartsWith("failed");
            await Db.PatchAsync(Dev, new Dictionary<string, object?>
            {
                ["kiosk_state"] = state.StartsWith("failed") ? "failed" : state,
                ["kiosk_state_detail"] = state,
                ["kiosk_state_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            }, ct);
        }
        finally { _kioskGate.Release(); }
    }

    /// <summary>rotation_lock / display_rotation: helper rotates ALL monitors.</summary>
    private async Task OnRotationAsync(int? degrees, CancellationToken ct)
    {
        // Null comes from an unparseable display_rotation or from any rotation_lock other than
        // "landscape", which maps to 0.
        if (degrees is null || degrees == _lastRotation) return;
        var resp = await Helper.RequestAsync("rotate",
            new() { ["degrees"] = degrees.Value.ToString(), ["all"] = "true" },
            TimeSpan.FromSeconds(20), ct);
        // Recorded only on success, so a failed rotation is tried again when the same angle
        // arrives.
        if (resp.Ok) _lastRotation = degrees;
        Log.Info($"rotation {degrees}: {(resp.Ok ? resp.Text : resp.Error)}");
        // Displays are republished whether or not the rotation succeeded.
        await PushDisplaysAsync(ct);
    }

    /// <summary>Audio: device name, has_device, percent, muted (+ updated_at).</summary>
    public async Task PushAudioAsync(CancellationToken ct)
    {
        var a = Audio.Read();
        await Db.PutAsync(Dev + "/audio", new Dictionary<string, object?>
        {
            ["device"] = a.DeviceName,
            ["has_device"] = a.HasDevice,
            ["percent"] = a.Percent,
            ["muted"] = a.Muted,
            ["updated_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        }, ct);
    }

    /// <summary>Displays: always count+list (from the service); screens (EDID model/serial,
    /// orientation, refresh) via the helper.</summary>
    public async Task PushDisplaysAsync(CancellationToken ct)
    {
        // Collected by the service itself, so count and list are published even without a user
        // session.
        var monitors = SystemInfo.Monitors();
        var rec = new Dictionary<string, object?>
        {
            ["count"] = monitors.Count,
            ["list"] = monitors,
            ["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        // The helper runs only in a user session; without one, "screens" is left out.
        if (SessionLauncher.HasUserSession())
        {
            var resp = await Helper.RequestAsync("displays", null, TimeSpan.FromSeconds(10), ct);
            if (resp.Ok && resp.Text != null)
                rec["screens"] = JsonNode.Parse(resp.Text);
        }
        // Put replaces the whole displays node, so a push without a session removes any "screens"
        // written earlier.
        await Db.PutAsync(Dev + "/displays", rec, ct);
    }

    /// <summary>mdm/data_usage/{mac}: accumulate today's counters and publish every stored day.</summary>
    public async Task<string> PushDataUsageAsync(CancellationToken ct)
    {
        // Local date, so the day boundary follows the machine's time zone.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        Dictionary<string, object> document;
        long day;
        // The lock covers only the local store; the network write happens after it is released.
        lock (_usageGate)
        {
            var store = DataUsage.Load();
            DataUsage.Accumulate(store, today, DataUsage.ReadCounters());
            DataUsage.Save(store);
            document = store.Days.ToDictionary(kv => kv.Key, kv => (object)DataUsage.DayRecord(kv.Value));
            // Today's total adds the first two elements of every counter array, for example
            // [1048576, 524288] gives 1572864; this assumes Accumulate has created today's entry.
            day = store.Days[today].Values.Sum(v => v[0] + v[1]);
        }
        // Patch merges the days into the remote node, so remote days missing from the local store
        // are kept.
        await Db.PatchAsync("mdm/data_usage/" + Id.Mac, document, ct);
        // Dividing by 1048576 (1024 × 1024) converts bytes; 3145728 bytes is reported as "3.0 MB".
        return $"data usage updated (today {day / 1048576.0:0.0} MB)";
    }

    /// <summary>Device security telemetry snapshot.</summary>
    public async Task PushSecurityAsync(CancellationToken ct)
    {
        var names = InstalledApps.All()
            .Select(x => x.Name).ToList();
        // Collection is synchronous, so it runs on the thread pool.
        var status = await Task.Run(() => SecurityStatus.Collect(names), ct);
        await Db.PutAsync(Dev + "/security", status, ct);
    }

    /// <summary>Publishes the progress of a Windows Update install.</summary>
    public void SetWuInstallStatus(string text, CancellationToken ct)
    {
        // Stored before the write, so even a failed PUT leaves the latest status for the next scan
        // to republish.
        _wuInstallStatus = new Dictionary<string, object>
        { ["status"] = text, ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        // Blocks the calling thread until the PUT finishes; a failure is only logged, so install
        // progress reporting never throws.
        try { Db.PutAsync(Dev + "/windows_update/install", _wuInstallStatus, ct).GetAwaiter().GetResult(); }
        catch (Exception e) { Log.Warn("windows_update/install: " + e.Message); }
    }

    public bool WuInstalling => Volatile.Read(ref _wuInstalling) == 1;

    /// <summary>Scans the pending Windows updates and publishes the status.</summary>
    public async Task<string> ScanWindowsUpdateAsync(CancellationToken ct)
    {
        try
        {
            // Scan is synchronous, so it runs on the thread pool.
            var pending = await Task.Run(WindowsUpdate.Scan, ct);
            var status = WindowsUpdate.Status(pending);
            status["installing"] = _wuInstalling == 1;
            // pending_updates leaves feature upgrades out, while the returned text counts every
            // pending item.
            status["pending_updates"] = pending.Count(p => !p.Upgrade);
            // The `is true` pattern matches only a boxed boolean true; any other value clears the
            // pending time.
            if (status["reboot_pending"] is true)
            {
                // ??= keeps the earliest time across scans and restarts, because State is saved
                // right after.
                State.RebootPendingSinceUtc ??= DateTime.UtcNow;
                status["reboot_pending_since"] = new DateTimeOffset(State.RebootPendingSinceUtc.Value).ToUnixTimeMilliseconds();
            }
            else State.RebootPendingSinceUtc = null;
            State.Save();
            // Reattached because Put replaces the whole windows_update node.
            if (_wuInstallStatus != null) status["install"] = _wuInstallStatus;
            await Db.PutAsync(Dev + "/windows_update", status, ct);
            return $"{pending.Count} update(s) pending";
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Patch keeps the previously published status fields and adds the error and check time
            // beside them.
            await Db.PatchAsync(Dev + "/windows_update", new Dictionary<string, object?>
            {
                ["error"] = e.Message,
                ["checked_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }, ct);
            return "error: " + e.Message;
        }
    }

    /// <summary>Start installing the pending updates in the background, progress reported to
    /// the dashboard. Feature upgrades only when <paramref name="includeUpgrades"/> is set.</summary>
    public string StartWindowsUpdateInstall(bool includeUpgrades = false)
    {
        if (Volatile.Read(ref UpgradeFinalizing) == 1)
            return "Windows upgrade is being finalized - the PC restarts by itself";
        // Exchange sets the flag and returns its old value, so only the first of two concurrent
        // calls proceeds.
        if (Interlocked.Exchange(ref _wuInstalling, 1) == 1) return "already installing";
        if (includeUpgrades)
        {
            // The upgrade request time is persisted before the background work starts.
            State.UpgradeRequestedUtc = DateTime.UtcNow;
            State.Save();
        }
        // Captured for the background task, which outlives this call.
        var ct = StoppingToken;
        _ = Task.Run(async () =>
        {
            try
            {
                // Feature upgrade left broken by an earlier attempt => clean it first.
                if (includeUpgrades && WindowsUpdate.UpgradeBroken())
                {
                    SetWuInstallStatus("Windows upgrade: removing a failed earlier attempt (a few minutes)...", ct);
                    var clean = WindowsUpdate.CleanFailedUpgrade();
                    Log.Info("Windows upgrade: " + clean);
                    // A cleanup result starting with "error" ends the attempt; the finally block
                    // still clears the flag and rescans.
                    if (clean.StartsWith("error"))
                    { SetWuInstallStatus("Windows upgrade: " + clean, ct); return; }
                    SetWuInstallStatus("Windows upgrade: " + clean + " - preparing again", ct);
                }
                // InstallAll is synchronous and reports each progress line through the callback,
                // which publishes it.
                var text = WindowsUpdate.InstallAll(s => SetWuInstallStatus(s, ct), includeUpgrades);
                // Feature upgrade: wait up to 10 min for Windows setup to start, then while
                // setup runs (up to 150 min) for the upgrade to be staged.
                if (includeUpgrades)
                {
                    // Both waits are measured from this one start, so the 150-minute limit
                    // includes the first ten minutes.
                    var wait = DateTime.UtcNow;
                    while (!WindowsUpdate.UpgradeStaged()
                        && !WindowsUpdate.SetupRunning())
                    {
                        // After ten minutes without setup, the second loop ends at once unless
                        // setup has started by then.
                        if (DateTime.UtcNow - wait >= TimeSpan.FromMinutes(10))
                            break;
                        SetWuInstallStatus("Windows upgrade: waiting for Windows setup to start (" + (int)(DateTime.UtcNow - wait).TotalMinutes + " min) - do NOT send Reboot", ct);
                        // Cancellation here throws into the catch below, which publishes "error:
                        // …".
                        await Task.Delay(TimeSpan.FromSeconds(30), ct);
                    }
                    while (!WindowsUpdate.UpgradeStaged()
                        && WindowsUpdate.SetupRunning()
                        && DateTime.UtcNow - wait < TimeSpan.FromMinutes(150))
                    {
                        SetWuInstallStatus(
                            "Windows upgrade is being prepared (" + (int)(DateTime.UtcNow - wait).TotalMinutes + " min) - do NOT send Reboot yet", ct);
                        await Task.Delay(TimeSpan.FromMinutes(1), ct);
                    }
                    // The upgrade is not staged until the files are on disk.
                    text = WindowsUpdate.UpgradeStaged()
                        ? "Windows upgrade prepared - send Reboot ONCE to install it (PC offline 30-90 min, restarts several times)"
                        : text + " (Windows upgrade not prepared yet - run Upgrade Windows again later)";
                }
                SetWuInstallStatus(text, ct);
                Log.Info("Windows Update: " + text);
            }
            catch (Exception e) { SetWuInstallStatus("error: " + e.Message, ct); }
            finally
            {
                // Cleared before the rescan, so the republished status shows installing false and
                // a new install can start.
                Interlocked.Exchange(ref _wuInstalling, 0);
                // Any rescan failure is ignored, so the task always ends quietly.
                try { await ScanWindowsUpdateAsync(ct); } catch { }
            }
        }, ct);
        // Returns at once; progress reaches the dashboard through SetWuInstallStatus.
        return "Windows Update install started";
    }

    // ------------------------------------------------- command pipeline

    /// <summary>Command stream → channel. No dedup (commands are deliberate; a retried/repeated
    /// value must execute again) and no debounce.</summary>
    private Task CommandStreamAsync(CancellationToken ct)
    {
        var stream = new RtdbStream(Db.Url(Dev + "/command"), "command");
        stream.OnValue += v =>
        {
            // Only string values are queued; the empty string the worker writes to claim a command
            // comes back on the stream and is dropped here.
            var raw = v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
            if (!string.IsNullOrWhiteSpace(raw)) _commands.Writer.TryWrite(raw);
        };
        return stream.RunAsync(ct);
    }

    /// <summary>Drains the queue FIFO: claim (write empty), parse, execute, feedback. An
    /// unclaimed command (RTDB unreachable) is skipped and feedback NOT written.</summary>
    private async Task CommandWorkerAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var raw in _commands.Reader.ReadAllAsync(ct))
            {
                // Claiming clears the field so the same value is not picked up again; an unclaimed
                // command is dropped from the queue and runs only if the stream delivers it again.
                if (!await Db.PutAsync(Dev + "/command", "", ct))
                {
                    Log.Warn("command not claimed (RTDB unreachable) - skipped for now");
                    continue;
                }
                // An unparseable command is consumed without writing any feedback.
                var command = CommandParser.Parse(raw);
                if (command is null) continue;
                Log.Info("command: " + Redact(command));
                // Commands run one at a time, so a long command delays every command queued behind
                // it.
                var result = await _dispatcher.ExecuteAsync(command, ct);
                Log.Info($"command {command.Name} → {result}");
                // Feedback holds only the latest result, and each command overwrites it.
                await Db.PutAsync(Dev + "/feedback", result, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Log-safe rendering: text payloads of input_text/provision_license are redacted.</summary>
    private static string Redact(Command c) =>
        c.Name is "input_text" or "provision_license" ? c.Name + ":…" : c.Raw;

    /// <summary>Poke the app_list loop: the package state just changed by our own hand.</summary>
    public void RequestAppList() { if (_appListNow.CurrentCount == 0) _appListNow.Release(); }

    /// <summary>Every 15 s (or when poked) a signature pass over the installed programs;
    /// the list is pushed only when that signature moved (and hourly).</summary>
    private async Task AppListLoop(CancellationToken ct)
    {
        try
        {
            // First pass 3 s after start.
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            // Null forces a push on the first pass.
            string? lastSignature = null;
            var lastFull = DateTime.MinValue;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var signature = InstalledApps.Signature(InstalledApps.All());
                    // Pushes when the signature changes, or when more than an hour has passed
                    // since the last push.
                    if (signature != lastSignature || DateTime.UtcNow - lastFull > TimeSpan.FromHours(1))
                    {
                        // The first push is not logged as a change.
                        if (lastSignature != null && signature != lastSignature)
                            Log.Info("installed programs changed - app_list pushed");
                        await PushAppListAsync(ct);
                        // Updated only after a successful push, so a failed push is retried on the
                        // next pass.
                        lastSignature = signature;
                        lastFull = DateTime.UtcNow;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception e) { Log.Error("app_list", e); }
                // Returns after 15 s or on a poke; both lead straight to the next pass.
                await _appListNow.WaitAsync(TimeSpan.FromSeconds(15), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>apps_to_watch holds PACKAGE names; device list = matching installed
    /// apps plus always our own entry; the installed count goes to mdm/app_inventory.</summary>
    public async Task PushAppListAsync(CancellationToken ct)
    {
        // refresh the (cached) watch list; on read failure keep the previous one
        if (_watch == null || DateTime.UtcNow - _watchAtUtc > TimeSpan.FromMinutes(10))
        {
            try
            {
                // A missing value becomes an empty string, and so an empty watch set.
                var raw = (await Db.GetAsync("mdm/apps_to_watch", ct))?.ToString() ?? "";
                // Comma-separated, trimmed, without empty entries and case-insensitive: "A, b,,C"
                // yields {A, b, C}.
                _watch = new HashSet<string>(raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    StringComparer.OrdinalIgnoreCase);
                _watchAtUtc = DateTime.UtcNow;
            }
            catch { _watch ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }
        // A local copy keeps this push on one watch set.
        var watch = _watch;
        var all = InstalledApps.All();
        var device = InstalledApps.Watched(all, watch).Select(a => a.ToAppInfo())
            .ToList();
        // The service's own entry is added unless the watched list already contains it.
        if (!device.Any(a => (string)a["packageName"] == "net.dratano.windows.monitoring"))
            device.Add(new Dictionary<string, object>
            {
                ["appName"] = "TormeZo",
                ["packageName"] = "net.dratano.windows.monitoring",
                ["appVersion"] = AgentInfo.Version,
                ["versionName"] = AgentInfo.Version,
            });
        // Put replaces the whole app_list node on every push.
        await Db.PutAsync(Dev + "/app_list", device, ct);
        // The installed-application count for the dashboard.
        await Db.PutAsync("mdm/app_inventory/" + Id.Mac, new Dictionary<string, object>
        {
            ["count"] = all.Count,
            ["updated_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        }, ct);
    }

    // ------------------------------------------------- helper maintenance

    private async Task<bool> HelperTickAsync(CancellationToken ct)
    {
        // Returning true without a session keeps the tick from counting as a failure.
        if (!SessionLauncher.HasUserSession()) return true;     // no user session - nothing to watch
        var ok = await Helper.EnsureAsync(ct);
        // While the device is blocked, the block text is sent again on every tick in which the
        // helper is ready.
        if (ok && State.Blocked)
            await Helper.RequestAsync("block_on",
                new() { ["text"] = State.BlockText }, TimeSpan.FromSeconds(10), ct);
        return ok;
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        Log.Info("service stopping");
        // A failed stop-time write is ignored so shutdown always continues.
        try { await Db.PatchAsync(Dev, new Dictionary<string, object?> { ["monitoring_stopped_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, ct); }
        catch { }
        // The helper is disposed before base.StopAsync cancels the stopping token and waits for
        // ExecuteAsync to finish.
        Helper.Dispose();
        await base.StopAsync(ct);
    }
}
