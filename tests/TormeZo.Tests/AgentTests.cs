using System.Text.Json.Nodes;
using TormeZo.Core;
using TormeZo.Core.Apps;
using TormeZo.Core.Player;
using TormeZo.Service;

namespace TormeZo.Tests;

/// <summary>The agent as Program starts it, pointed at stubs/Rtdb; commands go through
/// <c>command</c> and come back in <c>feedback</c>, as the dashboard sends them.</summary>
public sealed class AgentFixture : IAsyncLifetime
{
    public StubServer Stub { get; } = new();
    public Agent Agent { get; private set; } = null!;
    public string Dev => Agent.Dev;

    public async Task InitializeAsync()
    {
        await Stub.InitializeAsync();
        Agent = NewAgent(Stub.Url);
        await Agent.StartAsync(default);
    }

    public async Task DisposeAsync()
    {
        await Agent.StopAsync(default);
        await Stub.DisposeAsync();
    }

    public static Agent NewAgent(string rtdb, string? api = null)
    {
        Environment.SetEnvironmentVariable("TORMEZO_RTDB_URL", rtdb);
        Environment.SetEnvironmentVariable("TORMEZO_API_URL", api ?? rtdb);
        Environment.SetEnvironmentVariable("TORMEZO_SPEEDTEST_URL", api ?? rtdb);   // static: keep it on the live stub
        return new Agent();
    }

    public async Task<string> CommandAsync(string command)
    {
        await Stub.Db.DeleteAsync(Dev + "/feedback", default);
        await Stub.Db.PutAsync(Dev + "/command", command, default);
        return (await Stub.WaitAsync(Dev + "/feedback", f => f != null, 60))?.ToString() ?? "(no feedback)";
    }

    public Task<JsonNode?> WaitAsync(string path, Func<JsonNode?, bool>? until = null) =>
        Stub.WaitAsync(path, until ?? (v => v != null));
}

public sealed class AgentTests(AgentFixture f) : IClassFixture<AgentFixture>
{
    private const string NoSession = "error: no user session on screen";

    [Fact]
    public async Task Start_and_stop_are_recorded()
    {
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var agent = AgentFixture.NewAgent(f.Stub.Url);
        await agent.StartAsync(default);
        var dev = await f.WaitAsync(agent.Dev, v => (long?)v?["monitoring_started_at"] >= before);
        Assert.Equal(("windows", AgentInfo.VersionCode), ((string?)dev!["platform"], (int)dev["monitoring_version_code"]!));
        Assert.NotNull(dev["boot_reason"]);
        await agent.StopAsync(default);
        Assert.True((long)(await f.Stub.Db.GetAsync(agent.Dev + "/monitoring_stopped_at", default))! >= before);
    }

    [Fact]
    public async Task Heartbeat_is_written()
    {
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Assert.True((long?)await f.WaitAsync(f.Dev + "/heartbeat", v => (long?)v >= before - 10_000) >= before - 10_000);
    }

    [Fact]
    public async Task Device_data_and_network_info_are_published()
    {
        var data = await f.WaitAsync(f.Dev + "/device_data");
        Assert.True((long)data!["ram_total_mb"]! > 0);                            // read from this machine
        Assert.InRange((int)data["cpu_usage"]!, 0, 100);
        Assert.NotNull(await f.WaitAsync(f.Dev + "/network/info"));
    }

    [Fact]
    public async Task App_list_holds_the_agent_itself()
    {
        var list = await f.WaitAsync(f.Dev + "/app_list");
        Assert.Contains(list!.AsArray(), a => (string?)a!["packageName"] == "net.dratano.windows.monitoring");
        Assert.NotNull(await f.WaitAsync("mdm/app_inventory/" + f.Agent.Id.Mac));
    }

    [Fact]
    public async Task Data_usage_publishes_today()
    {
        Assert.StartsWith("data usage updated", await f.CommandAsync("data_usage"));
        Assert.NotNull(await f.Stub.Db.GetAsync($"mdm/data_usage/{f.Agent.Id.Mac}/{DateTime.Now:yyyy-MM-dd}/total", default));
    }

    [Fact]
    public async Task Security_status_is_published()
    {
        Assert.Equal("security status updated", await f.CommandAsync("security"));
        Assert.NotNull(await f.Stub.Db.GetAsync(f.Dev + "/security/updated_at", default));
    }

    [Fact]
    public async Task Hardware_fingerprint_is_published()
    {
        var feedback = await f.CommandAsync("hw_fingerprint");
        var hash = (string?)await f.Stub.Db.GetAsync(f.Dev + "/hw_fingerprint/hw_hash", default);
        Assert.Equal("hw_hash " + hash, feedback);
    }

    [Fact]
    public async Task Bug_report_is_uploaded()
    {
        Assert.StartsWith("bug report uploaded", await f.CommandAsync("bugreport"));
        var url = (string)(await f.Stub.Db.GetAsync(f.Dev + "/last_bugreport", default))!;
        using var http = new HttpClient();
        var zip = await http.GetByteArrayAsync(url);
        Assert.Equal((byte)'P', zip[0]);
    }

    [Fact]
    public async Task Diag_runs_the_line_and_publishes_its_result()
    {
        var feedback = await f.CommandAsync("diag:echo hi");
        var r = (await f.Stub.Db.GetAsync(f.Dev + "/diag_result", default))!;
        // no cmd.exe here: exit -1, the reason is the output
        Assert.Equal(("exit -1", "echo hi", -1), (feedback, (string?)r["command"], (int)r["exit"]!));
        Assert.False(string.IsNullOrEmpty((string?)r["output"]) || string.IsNullOrEmpty((string?)r["id"]));
    }

    [Fact]
    public async Task Speed_test_measures_against_the_host()
    {
        Assert.Matches(@"^down [\d.]+ / up [\d.]+ Mbps$", await f.CommandAsync("run_speedtest"));
        var r = (await f.Stub.Db.GetAsync(f.Dev + "/speed_test", default))!;
        Assert.Equal("success", (string?)r["status"]);
        Assert.True((double)r["download_mbps"]! > 0 && (double)r["upload_mbps"]! > 0);
    }

    [Fact]
    public async Task Block_and_unblock_keep_the_state_without_a_user_session()
    {
        Assert.Equal(NoSession, await f.CommandAsync("block:Closed today"));
        Assert.Equal((true, "Closed today"), (f.Agent.State.Blocked, f.Agent.State.BlockText));
        Assert.True(AgentState.Load().Blocked);
        Assert.Equal(NoSession, await f.CommandAsync("unblock"));
        Assert.False(AgentState.Load().Blocked);
        Assert.Equal("Closed today", AgentState.Load().BlockText);
    }

    [Fact]
    public async Task Input_needs_a_user_session()
    {
        Assert.Equal(NoSession, await f.CommandAsync("press_enter"));
        Assert.Equal(NoSession, await f.CommandAsync("input_text:hello"));
    }

    [Fact]
    public async Task Reboot_is_refused_while_installing()
    {
        var installing = typeof(AppInstaller).GetProperty(nameof(AppInstaller.Installing))!;
        installing.SetValue(null, "net.dratano.windows");
        try { Assert.Equal("error: net.dratano.windows is being installed - reboot refused until it finishes", await f.CommandAsync("reboot")); }
        finally { installing.SetValue(null, null); }
    }

    [Fact]
    public async Task Provision_license_needs_a_key_and_passes_the_player_answer()
    {
        Assert.StartsWith("error", await f.CommandAsync("provision_license:"));
        var control = PlayerControl.ControlFile;
        File.Delete(control);
        var player = Task.Run(async () =>
        {
            while (!File.Exists(control)) await Task.Delay(50);
            var req = JsonNode.Parse(File.ReadAllText(control))!;
            File.WriteAllText(PlayerControl.AckFile, new JsonObject
                { ["id"] = (string?)req["id"], ["ok"] = true, ["message"] = "license " + req["license"] + " set" }.ToJsonString());
        });
        Assert.Equal("license AB-12 set", await f.CommandAsync("provision_license:AB-12"));
        await player;
    }

    [Fact]
    public async Task Unknown_command_is_unsupported()
    {
        Assert.Equal("unsupported on windows: foo", await f.CommandAsync("foo"));
    }

    [Fact]
    public async Task Stream_starts_ends_on_a_failed_screenshot_and_stops()
    {
        Assert.Equal("stream started", await f.CommandAsync("start_stream"));
        var stream = await f.WaitAsync(f.Dev + "/stream", v => v?["active"]?.GetValue<bool>() == false);
        Assert.Equal(NoSession[7..], ((string?)stream!["error"])?.Replace("error: ", ""));
        Assert.Equal("stream not running", await f.CommandAsync("stop_stream"));
    }

    [Fact]
    public async Task Kiosk_mode_publishes_its_state()
    {
        await f.Stub.Db.PutAsync(f.Dev + "/kiosk_mode", true, default);
        Assert.NotNull(await f.WaitAsync(f.Dev + "/kiosk_state"));
        await f.Stub.Db.PutAsync(f.Dev + "/kiosk_mode", false, default);
    }

    [Fact]
    public async Task Net_request_scan_answers_and_logs()
    {
        var id = Guid.NewGuid().ToString("N");
        await f.Stub.Db.PutAsync(f.Dev + "/net_request", new() { ["id"] = id, ["action"] = "scan" }, default);
        var result = await f.WaitAsync(f.Dev + "/net_result", v => (string?)v?["id"] == id && v["ok"] != null);
        Assert.Equal((true, "0 networks"), ((bool)result!["ok"]!, (string?)result["message"]));
        var log = await f.WaitAsync(f.Dev + "/net_log");
        Assert.Contains(log!.AsObject(), e => (string?)e.Value!["action"] == "scan");
    }

    [Fact]
    public async Task Self_update_stops_at_the_store()
    {
        var a = f.Agent;
        var store = "mdm/app_store/net_dratano_windows_monitoring";
        await f.Stub.Db.DeleteAsync(a.Dev + "/self_update", default);
        a.State.LastSelfUpdateTried = null;
        await f.Stub.Db.PutAsync(store, new() { ["latestVersionCode"] = AgentInfo.VersionCode + 1, ["self_update_enabled"] = false }, default);
        Assert.True(await SelfUpdate.CheckAsync(a, default));                      // not allowed
        await f.Stub.Db.PutAsync(store, new() { ["latestVersionCode"] = AgentInfo.VersionCode }, default);
        Assert.True(await SelfUpdate.CheckAsync(a, default));                      // not newer
        Assert.Null(await f.Stub.Db.GetAsync(a.Dev + "/self_update", default));
        await f.Stub.Db.PutAsync(store, new() { ["latestVersionCode"] = AgentInfo.VersionCode + 1 }, default);
        Assert.False(await SelfUpdate.CheckAsync(a, default));                     // release record missing
        Assert.StartsWith("error: release record missing", (string?)(await f.Stub.Db.GetAsync(a.Dev + "/self_update/status", default)));
    }

    [Fact]
    public async Task Player_update_stops_at_the_store()
    {
        var a = f.Agent;
        var store = "mdm/app_store/net_dratano_windows";
        await f.Stub.Db.DeleteAsync(a.Dev + "/player_update", default);
        Directory.CreateDirectory(PlayerControl.Dir);
        File.WriteAllText(Paths.PlayerStatus, """{"version":"1.0.0","versionCode":10000}""");
        await f.Stub.Db.PutAsync(store, new() { ["latestVersionCode"] = 10001, ["self_update_enabled"] = false }, default);
        Assert.True(await PlayerUpdate.CheckAsync(a, default));                    // not allowed
        await f.Stub.Db.PutAsync(store, new() { ["latestVersionCode"] = 10000 }, default);
        Assert.True(await PlayerUpdate.CheckAsync(a, default));                    // not newer
        Assert.Null(await f.Stub.Db.GetAsync(a.Dev + "/player_update", default));
        await f.Stub.Db.PutAsync(store, new() { ["latestVersionCode"] = 10001 }, default);
        Assert.False(await PlayerUpdate.CheckAsync(a, default));                   // release record missing
        Assert.StartsWith("error", (string?)(await f.Stub.Db.GetAsync(a.Dev + "/player_update/status", default)));
        File.Delete(Paths.PlayerStatus);
    }

    [Fact]
    public async Task Fallback_heartbeat_goes_to_the_api_after_three_failures()
    {
        var offline = AgentFixture.NewAgent("http://127.0.0.1:9", f.Stub.Url);
        var fallback = "mdm/fallback/" + offline.Id.Mac;
        await f.Stub.Db.DeleteAsync(fallback, default);
        for (var i = 0; i < 2; i++)
        {
            Assert.False(await offline.Reporter.HeartbeatAsync(default));
            await offline.Fallback.HeartbeatFailedAsync(default);
        }
        Assert.Null(await f.Stub.Db.GetAsync(fallback, default));
        Assert.False(await offline.Reporter.HeartbeatAsync(default));
        await offline.Fallback.HeartbeatFailedAsync(default);
        Assert.Equal(3, (int)(await f.Stub.Db.GetAsync(fallback + "/failures", default))!);
    }
}
