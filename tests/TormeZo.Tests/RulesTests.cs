using System.Text.Json;
using System.Text.Json.Nodes;
using TormeZo.Core.Apps;
using TormeZo.Core.Commands;
using TormeZo.Core.Health;
using TormeZo.Core.Identity;
using TormeZo.Core.Net;
using TormeZo.Core.Player;
using TormeZo.Core.Sys;

namespace TormeZo.Tests;

/// <summary>The first commit's rules that the jobs rest on.</summary>
public sealed class RulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tormezo-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Download_splits_before_a_drive_path_else_at_a_colon_not_after_the_scheme()
    {
        Assert.Equal(["https://h/a.mp4", @"D:\v\a.mp4"], CommandParser.Parse(@"download:https://h/a.mp4:D:\v\a.mp4")!.Args);
        Assert.Equal(["https://h/a.mp4", "/videos/"], CommandParser.Parse("download:https://h/a.mp4:/videos/")!.Args);
        Assert.Equal(["https://h/a.mp4"], CommandParser.Parse("download:https://h/a.mp4")!.Args);
        Assert.Equal(["https://h:8443/a.mp4"], CommandParser.Parse("download:https://h:8443/a.mp4")!.Args);
    }

    [Fact]
    public void Rest_as_one_commands_keep_their_colons_and_others_split()
    {
        var diag = CommandParser.Parse(" diag:echo a:b ")!;
        Assert.Equal(("diag", "echo a:b"), (diag.Name, diag.Arg(0)));
        var hours = CommandParser.Parse("wu_active_hours:8:20")!;
        Assert.Equal((8, 20, 7), (hours.IntArg(0, 0), hours.IntArg(1, 0), hours.IntArg(2, 7)));
        Assert.Null(CommandParser.Parse("  "));
    }

    [Fact]
    public async Task Dispatcher_maps_timeout_failure_and_empty_result()
    {
        var d = new CommandDispatcher()
            .Register("hang", async (c, ct) => { await Task.Delay(Timeout.Infinite, ct); return "never"; }, TimeSpan.FromMilliseconds(50))
            .Register("boom", (c, ct) => throw new InvalidOperationException("broken"))
            .Register("quiet", (c, ct) => Task.FromResult(""));
        Assert.Equal("error: hang timed out", await d.ExecuteAsync(CommandParser.Parse("hang")!, default));
        Assert.Equal("error: broken", await d.ExecuteAsync(CommandParser.Parse("boom")!, default));
        Assert.Equal("success", await d.ExecuteAsync(CommandParser.Parse("quiet")!, default));
    }

    [Fact]
    public void Identity_is_derived_once_then_read_back()
    {
        var file = Path.Combine(_dir, "m", "device.json");
        var first = DeviceIdentity.Load(file, () => "5F2B-GUID");
        Assert.Equal(DeviceIdentity.HashMachineGuid("5f2b-guid"), first.DeviceUid);
        Assert.True(DeviceIdentity.IsValidMac(first.Mac));
        Assert.StartsWith("02:", first.Mac);
        Assert.Equal(first, DeviceIdentity.Load(file, () => "another"));
        File.WriteAllText(file, "{not json");
        Assert.Equal(DeviceIdentity.HashMachineGuid("x"), DeviceIdentity.Load(file, () => "x").DeviceUid);
    }

    [Fact]
    public void Store_release_refuses_foreign_urls_and_drops_a_bad_sha()
    {
        const string ok = "https://s3.eu-central-2.wasabisys.com/android/apk/player-12.exe";
        JsonNode Doc(string url, string sha) => new JsonObject { ["downloadUrl"] = url, ["sha256"] = sha, ["size"] = 10 };
        var sha = new string('A', 64);
        var rel = AppStore.Parse("net.dratano.windows", 12, Doc(ok, sha))!;
        Assert.Equal((ok, sha.ToLowerInvariant(), 10L, "12"), (rel.Url, rel.Sha256, rel.Size!.Value, rel.VersionName));
        Assert.Null(AppStore.Parse("p", 1, Doc("https://evil.example/android/apk/x.exe", sha)));
        Assert.Null(AppStore.Parse("p", 1, Doc("https://s3.eu-central-2.wasabisys.com/android/apk/../x.exe", sha)));
        Assert.Null(AppStore.Parse("p", 1, Doc(ok, "abc"))!.Sha256);
    }

    [Fact]
    public void File_destination_refuses_paths_outside_the_public_folder()
    {
        var files = Path.Combine(_dir, "files");
        Assert.Null(FileDestination.Resolve(Path.Combine(_dir, "other", "a.mp4"), "a.mp4", _dir, files));
        Assert.Null(FileDestination.Resolve("../../../a.mp4", "a.mp4", _dir, files));
        Assert.Null(FileDestination.Resolve("", "", _dir, files));
    }

    [Fact]
    public async Task Player_control_returns_the_answer_for_its_own_request()
    {
        // a stale answer to another request must not count
        File.WriteAllText(Path.Combine(_dir, "control-ack.json"), """{"id":"old","ok":false,"message":"old"}""");
        var player = Task.Run(async () =>
        {
            var control = Path.Combine(_dir, "control.json");
            while (!File.Exists(control)) await Task.Delay(50);
            var req = JsonNode.Parse(File.ReadAllText(control))!;
            File.WriteAllText(Path.Combine(_dir, "control-ack.json"),
                new JsonObject { ["id"] = req["id"]!.ToString(), ["ok"] = true, ["message"] = "got " + req["license"] }.ToJsonString());
        });
        var ack = await PlayerControl.RequestAsync("provision_license", TimeSpan.FromSeconds(10), default, _dir,
            new Dictionary<string, string?> { ["license"] = "K1" });
        await player;
        Assert.Equal((true, "got K1"), (ack!.Ok, ack.Message));
        Assert.Null(await PlayerControl.RequestAsync("restart", TimeSpan.FromSeconds(1), default, _dir));
    }

    [Fact]
    public void Player_account_trims_names_and_treats_an_empty_license_as_none()
    {
        var file = Path.Combine(_dir, "account.json");
        File.WriteAllText(file, """{"license":"  ","deviceName":" Lobby ","customerName":7,"extra":true}""");
        var a = PlayerControl.ReadAccount(file)!;
        Assert.Equal((null, "Lobby", ""), (a.License, a.DeviceName, a.CustomerName));
        Assert.Null(PlayerControl.ReadAccount(Path.Combine(_dir, "none.json")));
    }

    [Fact]
    public void Player_status_goes_stale_and_runtime_needs_a_fresh_file()
    {
        var now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        PlayerStatusFile Status(TimeSpan updatedAgo, TimeSpan startedAgo) => PlayerStatusFile.Parse(JsonDocument.Parse(
            $$"""{"version":"2.1","versionCode":20100,"updatedAt":"{{now - updatedAgo:o}}","startedAt":"{{now - startedAgo:o}}","sound":{"audible":true} }""").RootElement);
        var fresh = Status(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(90));
        Assert.Equal((20100, true), (fresh.VersionCode!.Value, fresh.Audible!.Value));
        Assert.False(PlayerProbe.IsStale(fresh, now));
        Assert.Equal(90, PlayerProbe.RuntimeMinutes(fresh, now));
        Assert.Equal(0, PlayerProbe.RuntimeMinutes(Status(TimeSpan.Zero, TimeSpan.FromMinutes(-5)), now));
        var stale = Status(TimeSpan.FromSeconds(121), TimeSpan.FromMinutes(90));
        Assert.True(PlayerProbe.IsStale(stale, now));
        Assert.Null(PlayerProbe.RuntimeMinutes(stale, now));
        Assert.True(PlayerProbe.IsStale(null, now));
    }

    [Fact]
    public void Health_score_ignores_unknowns_and_penalizes_measured_faults()
    {
        Assert.Equal((100, "good"), HealthScore.Compute(new HealthScore.Snapshot { UptimeHours = 5 }));
        Assert.Equal((93, "good"), HealthScore.Compute(new HealthScore.Snapshot { UptimeHours = 5, StorageFreePercent = 15 }));
        Assert.Equal((85, "good"), HealthScore.Compute(new HealthScore.Snapshot { UptimeHours = 5, StorageFreePercent = 14.9 }));
        var bad = new HealthScore.Snapshot
        {
            Crashes24h = 6, StorageFreePercent = 5, RamFreeMb = 100, LatencyMs = 600, PacketLossPercent = 20,
            CpuTemperatureC = 90, CpuUsagePercent = 95, UptimeHours = 0, BootCount24h = 4,
        };
        Assert.Equal((10, "critical"), HealthScore.Compute(bad));
        Assert.Equal(("good", "warning", "critical"),
            (HealthScore.StorageHealth(30), HealthScore.StorageHealth(20), HealthScore.StorageHealth(10)));
    }

    [Fact]
    public void Boot_reason_reads_how_the_session_before_the_newest_start_ended()
    {
        EventLogs.Entry E(int id, string msg = "") => new(id, DateTime.UtcNow, "p", msg);
        Assert.Equal("planned: restart by\r\nupdate".Replace("\r\n", "  "),
            EventLogs.BootReason([E(7001), E(6005), E(6007), E(1074, "restart by\r\nupdate"), E(6006)]));
        Assert.Equal("planned: restart by update", EventLogs.BootReason([E(6005), E(6006), E(1074, "restart by update")]));
        Assert.Equal("unexpected (power loss or crash)", EventLogs.BootReason([E(6005), E(41), E(6006)]));
        Assert.Equal("clean shutdown", EventLogs.BootReason([E(6005), E(6006)]));
        Assert.Equal("unknown", EventLogs.BootReason([E(6005), E(6005), E(6006)]));
        Assert.Equal("unknown", EventLogs.BootReason([E(6006)]));
    }

    [Fact]
    public void Publisher_must_be_a_whole_common_name()
    {
        Assert.True(Authenticode.SubjectIsPublisher("CN=DRATANO LLC, O=DRATANO LLC, C=US", "DRATANO LLC"));
        Assert.False(Authenticode.SubjectIsPublisher("CN=DRATANO LLC X, O=DRATANO LLC", "DRATANO LLC"));
        Assert.False(Authenticode.SubjectIsPublisher("CN=Impostor, O=CN=DRATANO LLC", "DRATANO LLC"));
        Assert.False(Authenticode.SubjectIsPublisher("CN=Impostor, O=\"Resold, CN=DRATANO LLC, US\"", "DRATANO LLC"));
    }

    [Fact]
    public void Data_usage_adds_deltas_per_day_and_kind_and_keeps_31_days()
    {
        var s = new DataUsage.Store();
        DataUsage.Accumulate(s, "2026-11-01", [new("eth", "lan", 1000, 500)]);
        Assert.Equal([0L, 0L], s.Days["2026-11-01"]["lan"]);                      // first reading adds nothing
        DataUsage.Accumulate(s, "2026-11-01", [new("eth", "lan", 1600, 900), new("wl", "wifi", 50, 5)]);
        Assert.Equal([600L, 400L], s.Days["2026-11-01"]["lan"]);
        Assert.Equal(1000L, DataUsage.DayRecord(s.Days["2026-11-01"])["total"]);
        DataUsage.Accumulate(s, "2026-11-02", [new("eth", "lan", 100, 40)]);     // counters restarted after a reboot
        Assert.Equal([100L, 40L], s.Days["2026-11-02"]["lan"]);
        for (var d = new DateTime(2026, 11, 3); d <= new DateTime(2026, 12, 3); d = d.AddDays(1))
            DataUsage.Accumulate(s, d.ToString("yyyy-MM-dd"), []);
        Assert.Equal(31, s.Days.Count);
        Assert.DoesNotContain("2026-11-02", s.Days.Keys);
        Assert.Contains("2026-12-03", s.Days.Keys);
    }

    [Fact]
    public void Command_lines_split_into_exe_and_arguments()
    {
        Assert.Equal((@"C:\Program Files\A B\un.exe", "/S --x"), InstalledApps.SplitCommand(@"""C:\Program Files\A B\un.exe"" /S --x"));
        Assert.Equal((@"C:\Program Files\A\un.exe", "/S"), InstalledApps.SplitCommand(@"C:\Program Files\A\un.exe /S"));
        Assert.Equal(("msiexec", "/x {1}"), InstalledApps.SplitCommand("msiexec /x {1}"));
    }

    [Fact]
    public void Net_config_masks_and_ipv4_checks()
    {
        Assert.Equal(("255.255.255.0", "0.0.0.0", "255.255.255.252"),
            (NetConfig.PrefixToMask(24), NetConfig.PrefixToMask(0), NetConfig.PrefixToMask(30)));
        Assert.True(NetConfig.IsIpv4("192.168.1.10"));
        Assert.False(NetConfig.IsIpv4("10.1"));
        Assert.False(NetConfig.IsIpv4("::1"));
        Assert.False(NetConfig.IsIpv4(null));
    }
}
