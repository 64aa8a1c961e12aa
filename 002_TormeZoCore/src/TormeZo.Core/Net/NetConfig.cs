/*
 * Carries out network changes that the dashboard requests through this device's database node, and
 * reports each outcome back there. OnRequestAsync takes one request at a time, skips ids it has
 * already taken (the last id is kept on disk across restarts), runs the action, and writes a
 * "running" marker, then the final result, a fresh Wi-Fi snapshot and a log entry. Wi-Fi off,
 * connect and IP changes each probe the backend with ReachableAsync afterwards and undo the change
 * when it no longer answers. IP changes are backed up to a file before netsh applies them, and
 * PublishCapsAsync replays that file at start, so a change cut off midway is rolled back.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TormeZo.Core.Rtdb;
using TormeZo.Core.Sys;

namespace TormeZo.Core.Net;

/// <summary>
/// Remote network management — the <c>set-network.sh</c> counterpart for the Windows agent
/// (<c>mdm/devices/{mac}/net_request</c>).
///
/// Everything the dashboard can do from here is reversible from there: Wi-Fi connect / forget / radio,
/// IP settings.
/// </summary>
public sealed class NetConfig
{
    private readonly IRtdb _db;
    /// <summary>
    /// Root path of this device; every node read, written or deleted here is a child of it.
    /// </summary>
    private readonly string _dev;
    /// <summary>
    /// Its public half is published as net_pubkey, and its private half decrypts the pw_enc field
    /// of Wi-Fi connect requests.
    /// </summary>
    private readonly RSA _key;
    /// <summary>
    /// Id of the last request taken. It is mirrored in net_last_id.txt, so a request still in the
    /// database after a restart is not run a second time.
    /// </summary>
    private string? _lastId;
    /// <summary>
    /// Single-slot gate that OnRequestAsync tries without waiting, so a request arriving while
    /// another runs returns at once and untouched.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>
    /// Hostname whose reachability decides "the server still answers". The <b>name</b> is resolved,
    /// not a raw IP.
    /// </summary>
    public const string ProbeHost = "rtdb-probe.example";

    /// <summary>
    /// The mac only forms the device path, e.g. "mdm/devices/" + mac; the last handled id is
    /// reloaded from disk here.
    /// </summary>
    public NetConfig(IRtdb db, string mac, RSA key)
    {
        _db = db;
        _dev = "mdm/devices/" + mac;
        _key = key;
        _lastId = LoadLastId();
    }

    /// <summary>Publish the server-blob key + capabilities + a Wi-Fi snapshot at boot.</summary>
    public async Task PublishCapsAsync(CancellationToken ct)
    {
        // Publishes the key first, so the dashboard can encrypt passwords, and then the capability
        // flags; ip_config is always advertised, wifi only when an adapter exists.
        await _db.PutAsync(_dev + "/net_pubkey", DeviceKey.PublicKeyB64(_key), ct);
        await _db.PutAsync(_dev + "/net_caps", new Dictionary<string, object?>
        {
            ["wifi"] = Wlan.HasAdapter(),
            ["ip_config"] = true,
            ["platform"] = "windows",
        }, ct);
        // An IP change left pending by an earlier run is put back here. A failed Wi-Fi snapshot
        // only logs a warning, so it cannot break start-up.
        await RollbackPendingIpAsync(ct);
        try { await SnapshotAsync(refresh: false, ct); }
        catch (Exception e) { Log.Warn("wifi snapshot: " + e.Message); }
    }

    /// <summary>One net_request; always writes a net_result.</summary>
    public async Task OnRequestAsync(JsonNode? req, CancellationToken ct)
    {
        // Input that is not an object, has no id, repeats the last id, or arrives while another
        // request runs returns here without writing any result.
        if (req is not JsonObject o) return;
        var id = o["id"]?.ToString();
        if (string.IsNullOrEmpty(id) || id == _lastId) return;
        // WaitAsync with a zero timeout answers false at once instead of blocking.
        if (!await _one.WaitAsync(0, ct)) return; // a concurrent client: leave it queued
        try
        {
            // The id is recorded and the request node deleted before the action runs, so a crash
            // during the action cannot make it run again on restart.
            _lastId = id; SaveLastId(id);
            await _db.DeleteAsync(_dev + "/net_request", ct);
            var action = o["action"]?.ToString() ?? "";
            // A "running" marker with the same id lets the dashboard tell an accepted request from
            // one still waiting.
            await _db.PutAsync(_dev + "/net_result", new Dictionary<string, object?> { ["id"] = id, ["action"] = action, ["running"] = true, ["time"] = Now() }, ct);

            (bool ok, string message) result;
            try
            {
                // Each branch yields (ok, message), and an unknown action becomes a failure result
                // rather than an exception.
                result = action switch
                {
                    "wifi_on" => Simple(Wlan.SetRadio(true)),
                    // Only with a working LAN — else the PC goes offline with nothing to fall back on.
                    "wifi_off" => await WifiOffAsync(ct),
                    "wifi_connect" => await ConnectAsync(o, ct),
                    "wifi_forget" => Forget(o),
                    "ip_config" => await IpConfigAsync(o, ct),
                    "scan" => await ScanAsync(ct),
                    _ => (false, $"unknown action {action}"),
                };
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Any other exception becomes a failure result. Cancellation passes through,
                // skipping the final write, while the finally still frees the gate.
                result = (false, $"{action} failed: {e.GetType().Name} {e.Message}");
            }
            // A scan has already written a refreshed snapshot, so only other actions write a
            // cached one here; a snapshot failure is ignored so the result is still written.
            try { if (action != "scan") await SnapshotAsync(refresh: false, ct); } catch { }
            await _db.PutAsync(_dev + "/net_result", new Dictionary<string, object?> { ["id"] = id, ["action"] = action, ["ok"] = result.ok, ["message"] = result.message, ["time"] = Now() }, ct);
            var logEntry = new Dictionary<string, object?> { ["time"] = Now(), ["action"] = action, ["by"] = o["by"]?.ToString(), ["ok"] = result.ok, ["message"] = result.message };
            // The log target is the ssid, or failing that the target field; when both are absent
            // the key is left out.
            if ((o["ssid"]?.ToString() ?? o["target"]?.ToString()) is { } tgt) logEntry["target"] = tgt;
            await _db.PostAsync(_dev + "/net_log", logEntry, ct);
            Log.Info($"net {action} → {(result.ok ? "OK" : "FAILED")} {result.message}");
        }
        finally { _one.Release(); }
    }

    // ---- actions ----

    private static (bool ok, string message) Simple(string text)
        => (!text.StartsWith("error"), text);

    /// <summary>
    /// Forces a new scan; the message reports the number of networks seen, e.g. "12 networks".
    /// </summary>
    private async Task<(bool ok, string message)> ScanAsync(CancellationToken ct)
    {
        var n = await SnapshotAsync(refresh: true, ct);
        return (true, $"{n} networks");
    }

    /// <summary>Write the scan list to RTDB (<c>wifi_scan</c>), the shape the dashboard sidecar uses.</summary>
    public async Task<int> SnapshotAsync(bool refresh, CancellationToken ct)
    {
        // With the radio off no scan runs and networks stays empty, but saved profiles are still
        // listed.
        var radioOn = Wlan.RadioOn();
        // WlanGetNetworkBssList is synchronous and can take seconds — off the runtime's sync-IO path.
        var nets = radioOn
            ? await Task.Run(() => Wlan.Scan(refresh), ct)
            : new List<Wlan.Network>();
        var cur = Wlan.Connected();
        // level is an RSSI figure derived from the signal percentage; each saved entry's id is
        // simply its index in the Profiles() order.
        var snap = new Dictionary<string, object?>
        {
            ["time"] = Now(),
            ["wifi_enabled"] = radioOn,
            ["networks"] = nets.Select(x => new Dictionary<string, object?>
            {
                ["ssid"] = x.Ssid,
                ["level"] = NetInfo.SignalToRssi(x.SignalPercent),
                ["signal"] = x.SignalPercent,
                ["security"] = x.Security,
            }).ToList(),
            ["saved"] = Wlan.Profiles().Select((p, i) => new Dictionary<string, object?>
            {
                ["id"] = i,
                ["ssid"] = p,
            }).ToList(),
        };
        // current is written only while Wi-Fi is connected.
        if (cur is not null) snap["current"] = cur.Ssid;
        await _db.PutAsync(_dev + "/wifi_scan", snap, ct);
        return nets.Count;
    }

    private async Task<(bool ok, string message)> WifiOffAsync(CancellationToken ct)
    {
        // The check below only runs while Wi-Fi is connected. With Wi-Fi already disconnected, the
        // radio is switched off without asking for a wired link.
        var eth = NetInfo.ActiveInterface();
        // Only with a working wired LAN. If Wi-Fi carries the PC's own network, "turning it off"
        // would take the PC offline with nothing to fall back on — refused here so the dashboard can
        // show an explanation instead of an outage.
        if (Wlan.Connected() is not null && (eth is null || eth.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
            return (false, "Wi-Fi is the only connection of this PC - connect LAN first");
        var msg = Wlan.SetRadio(false);
        // Waits 3 s for routes to move, then probes without binding to an address, so any working
        // route counts.
        await Task.Delay(3000, ct);
        if (!await ReachableAsync(localIp: null, ct))
        {
            // The radio is switched back on when the backend is lost, and the action reports
            // failure.
            Wlan.SetRadio(true);
            return (false, "the PC lost the backend without Wi-Fi - Wi-Fi turned back on");
        }
        return Simple(msg);
    }

    private async Task<(bool ok, string message)> ConnectAsync(JsonObject o, CancellationToken ct)
    {
        // Defaults: security WPA and not hidden. SSID length is checked in characters, 1 to 32.
        var ssid = o["ssid"]?.ToString() ?? "";
        var sec = o["security"]?.ToString() ?? "WPA";
        var hidden = o["hidden"]?.GetValue<bool>() ?? false;
        if (ssid.Length is 0 or > 32) return (false, "SSID missing or too long");
        if (sec == "EAP") return (false, "enterprise (EAP) Wi-Fi is not supported from the dashboard");
        string? password = null;
        // An empty or missing pw_enc leaves password null, which only OPEN networks accept
        // (checked below).
        var enc = o["pw_enc"]?.ToString();
        if (!string.IsNullOrEmpty(enc))
        {
            try { password = DeviceKey.Decrypt(_key, enc); }
            catch { return (false, "the password could not be decrypted (old key?) - reopen the Network tab and try again"); }
        }
        if (sec != "OPEN" && string.IsNullOrEmpty(password))
            return (false, "password missing");
        // WPA and SAE passphrases must be 8 to 63 characters; other security values only need a
        // non-empty password.
        if ((sec == "WPA" || sec == "SAE") && (password!.Length < 8 || password.Length > 63))
            return (false, "a WPA password has 8 to 63 characters");
        if (!Wlan.HasAdapter()) return (false, "this PC has no Wi-Fi adapter");

        // The radio is switched on if needed, and it stays on even when the connect fails.
        if (!Wlan.RadioOn()) Wlan.SetRadio(true);
        var before = Wlan.Connected();
        // Already on the requested SSID: success without touching profiles.
        if (before?.Ssid == ssid) return (true, $"already connected to {ssid} - nothing changed");

        // Keep the old profile (XML) and link, so a wrong password can be undone.
        var oldXml = Wlan.Profiles().Contains(ssid) ? Wlan.ProfileXmlOf(ssid) : null;
        // Profile of the current link, used to reconnect to it if the new network fails.
        var oldLink = before?.Profile;
        // Wlan signals failure by a message that starts with "error", the same rule as Simple.
        var msg = Wlan.Connect(ssid, sec, password, hidden);
        if (msg.StartsWith("error")) return (false, msg);
        // Polls up to 20 times every 2 s (about 40 s). Success needs the requested SSID, a Wi-Fi
        // IPv4 that is not link-local, and a backend probe bound to that address.
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(2000, ct);
            var now = Wlan.Connected();
            var ip = WifiIp();
            if (now?.Ssid == ssid && ip is not null && await ReachableAsync(ip, ct))
                return (true, $"connected to {ssid} ({ip})");
        }
        // On timeout the previous profile XML is put back, or the new profile is deleted if none
        // existed before; then the old link is rejoined.
        if (oldXml is not null) Wlan.RestoreProfile(oldXml);
        else Wlan.DeleteProfile(ssid);
        if (oldLink is not null) Wlan.ConnectExisting(oldLink);
        return (false, $"could not connect to {ssid} (wrong password or no internet there) - previous Wi-Fi restored");
    }

    private (bool ok, string message) Forget(JsonObject o)
    {
        // Only the network in use is guarded, and only when no wired interface is up; any other
        // saved SSID is deleted directly.
        var ssid = o["ssid"]?.ToString() ?? "";
        if (ssid.Length == 0) return (false, "SSID missing");
        // Never delete the network the PC is using without knowing there is a wired fallback.
        if (Wlan.Connected()?.Ssid == ssid)
        {
            var eth = NetInfo.ActiveInterface();
            if (eth is null || eth.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                return (false, ssid + " is the only connection of this PC - forgetting it would take the PC offline");
        }
        // A false from DeleteProfile is reported as the SSID not being saved.
        return Wlan.DeleteProfile(ssid)
            ? (true, ssid + " forgotten")
            : (false, ssid + " is not saved on this PC");
    }

    // ---- IP config ----

    public sealed record IpBackup(string Iface, bool Dhcp, string? Ip, int Prefix, string? Gateway,
        List<string> Dns, bool DnsDhcp);

    /// <summary>
    /// Defaults: the ethernet target and DHCP mode. In DHCP mode ip, gateway and dns are not used,
    /// and DNS is set to DHCP as well.
    /// </summary>
    private async Task<(bool ok, string message)> IpConfigAsync(JsonObject o, CancellationToken ct)
    {
        var target = o["target"]?.ToString() ?? "ethernet";
        var mode = o["mode"]?.ToString() ?? "dhcp";
        // Picks the first interface that is up of the wanted kind; anything other than "wifi"
        // means a LAN interface.
        var iface = FindInterface(target);
        if (iface is null) return (false, "no active " + target + " adapter");
        var isStatic = mode == "static";
        var ip = o["ip"]?.ToString();
        // prefix falls back to 24 when missing or not an integer.
        var prefix = (o["prefix"] as JsonValue)?.TryGetValue<int>(out var p) == true ? p : 24;
        var gw = o["gateway"]?.ToString();
        // Empty DNS entries are dropped; a missing or non-array dns gives an empty list.
        var dns = (o["dns"] as JsonArray)?.Select(x => x?.ToString() ?? "").Where(x => x.Length > 0).ToList()
                  ?? new List<string>();
        if (isStatic)
        {
            if (!IsIpv4(ip) || !IsIpv4(gw)) return (false, "invalid IP address or gateway");
            if (prefix is < 8 or > 30) return (false, "prefix must be 8-30");
            if (dns.Any(d => !IsIpv4(d))) return (false, "invalid DNS server");
            // With no DNS given, the gateway serves as the only DNS server.
            if (dns.Count == 0) dns.Add(gw!);
        }

        // The backup is written to disk before anything changes, so a crash between apply and
        // confirm still leaves the old settings on file.
        var backup = Backup(iface);
        // Rollback-first, persisted first: if the agent dies mid-change, the next start puts the old
        // settings back (RollbackPending) — the dashboard never has to count seconds.
        SavePending(backup);
        var err = await ApplyAsync(iface.Name, isStatic, ip, prefix, gw, dns, dnsDhcp: !isStatic, ct);
        if (err is not null)
        {
            // When netsh rejects the change, the old settings go back at once and the pending file
            // is removed.
            await RestoreAsync(backup, ct);
            ClearPending();
            return (false, "Windows refused the settings (" + err + ") - previous settings kept");
        }

        // Confirm reachability on the new configuration; otherwise roll back. The old IP may already be
        // gone (static), so accept any IPv4 on the interface once dhcp picks up.
        for (var i = 0; i < 15; i++)
        {
            // Polls 15 times every 3 s (about 45 s). Static mode needs exactly the requested IP;
            // DHCP accepts any non-link-local IPv4. The probe is bound to that address so it tests
            // this interface.
            await Task.Delay(3000, ct);
            var now = CurrentIpv4(iface.Name);
            if (now is not null && (!isStatic || now == ip) && await ReachableAsync(now, ct))
            {
                ClearPending();
                return (true, isStatic ? $"{iface.Name}: static {ip}/{prefix} gw {gw}" : $"{iface.Name}: DHCP ({now})");
            }
        }
        // No confirmation in time: the backup is reapplied and the pending file cleared.
        await RestoreAsync(backup, ct);
        ClearPending();
        return (false, "the backend was not reachable with the new settings - previous settings (" + (backup.Dhcp ? "DHCP" : backup.Ip) + ") restored");
    }

    /// <summary>Active interface of the wanted kind.</summary>
    private static NetworkInterface? FindInterface(string target) =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .FirstOrDefault(n => target == "wifi"
                ? n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                : DataUsage.Kind(n) == "lan");

    /// <summary>
    /// Snapshot of the interface's first IPv4 settings. DHCP is assumed when IPv4 properties are
    /// unavailable, and the prefix defaults to 24 when there is no IPv4 address. DnsDhcp is true
    /// only with DHCP on and an empty NameServer value; the DNS list itself holds the servers in
    /// use, whether set by hand or given by DHCP.
    /// </summary>
    public static IpBackup Backup(NetworkInterface n)
    {
        var ip = n.GetIPProperties();
        var v4 = ip.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
        var dhcpOn = ip.GetIPv4Properties()?.IsDhcpEnabled ?? true;
        var gw = ip.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)
            ?.Address.ToString();
        var dns = ip.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();
        // DNS servers set by hand stand in the adapter's NameServer value; DHCP-given ones do not.
        var manualDns = Microsoft.Win32.Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + n.Id, "NameServer", null) as string;
        return new IpBackup(n.Name, dhcpOn, v4?.Address.ToString(), v4?.PrefixLength ?? 24, gw, dns,
            dhcpOn && string.IsNullOrWhiteSpace(manualDns));
    }

    /// <summary>
    /// Sets the address first and stops at its first error. DNS goes to DHCP when asked or when the
    /// list is empty. Otherwise the first server is set as primary and the rest are added at index
    /// 2, 3, …, stopping at the first error. validate=no skips netsh's check of each server.
    /// </summary>
    private static async Task<string?> ApplyAsync(string iface, bool isStatic, string? ip, int prefix,
        string? gw, List<string> dns, bool dnsDhcp, CancellationToken ct)
    {
        string? err;
        if (isStatic)
            err = await Netsh(ct, "interface", "ipv4", "set", "address", "name=" + iface, "static", ip!,
                PrefixToMask(prefix), gw!);
        else
            err = await Netsh(ct, "interface", "ipv4", "set", "address", "name=" + iface, "source=dhcp");
        if (err is not null) return err;
        if (dnsDhcp || dns.Count == 0)
            return await Netsh(ct, "interface", "ipv4", "set", "dnsservers", "name=" + iface, "source=dhcp");
        err = await Netsh(ct, "interface", "ipv4", "set", "dnsservers", "name=" + iface, "static", dns[0],
            "primary", "validate=no");
        for (var i = 1; err is null && i < dns.Count; i++)
            err = await Netsh(ct, "interface", "ipv4", "add", "dnsservers", "name=" + iface, dns[i],
                $"index={i + 1}", "validate=no");
        return err;
    }

    /// <summary>
    /// Restores as static only if the backup was static and had both an IP and a gateway, otherwise
    /// as DHCP. For example, a static backup with no gateway comes back as DHCP.
    /// </summary>
    private static Task RestoreAsync(IpBackup b, CancellationToken ct) =>
        ApplyAsync(b.Iface, isStatic: !b.Dhcp && b.Ip is not null && b.Gateway is not null, b.Ip, b.Prefix,
            b.Gateway, b.Dns, b.DnsDhcp, ct);

    /// <summary>An IP change the agent died in the middle of — put the old settings back.</summary>
    private async Task RollbackPendingIpAsync(CancellationToken ct)
    {
        // No pending file means no interrupted change.
        var file = Path.Combine(Paths.Monitoring, "net_pending.json");
        if (!File.Exists(file)) return;
        try
        {
            var b = JsonSerializer.Deserialize<IpBackup>(File.ReadAllText(file));
            if (b is not null)
            {
                Log.Warn("net: an IP change on " + b.Iface + " was interrupted - restoring the previous settings");
                await RestoreAsync(b, ct);
                await _db.PostAsync(_dev + "/net_log", new Dictionary<string, object?>
                {
                    ["time"] = Now(), ["action"] = "ip_config", ["ok"] = false,
                    ["message"] = "interrupted - previous settings restored",
                }, ct);
            }
        }
        catch (Exception e) { Log.Warn("net rollback: " + e.Message); }
        // Cleared even when reading or restoring failed, so a broken file is not retried at every
        // start.
        ClearPending();
    }

    /// <summary>
    /// Overwrites any earlier pending backup; only one IP change is tracked at a time.
    /// </summary>
    private static void SavePending(IpBackup b) =>
        File.WriteAllText(Path.Combine(Paths.Monitoring, "net_pending.json"),
            JsonSerializer.Serialize(b));

    private static void ClearPending()
    {
        // A failed delete is ignored.
        try { File.Delete(Path.Combine(Paths.Monitoring, "net_pending.json")); } catch { }
    }

    /// <summary>netsh with explicit arguments; returns null on success, else the error text.</summary>
    private static async Task<string?> Netsh(CancellationToken ct, params string[] args)
    {
        // netsh is started from the system directory, and ArgumentList passes each argument as its
        // own item. Only standard output feeds the error text.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = await p.StandardOutput.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        // A non-zero exit code gives e.g. "netsh exit 1: <trimmed output>"; exit 0 gives null.
        return p.ExitCode == 0 ? null : $"netsh exit {p.ExitCode}: {output.Trim()}";
    }

    public static string PrefixToMask(int prefix)
    {
        // 24 gives 0xFFFFFF00, printed as 255.255.255.0. Prefix 0 is a special case because C#
        // masks a uint shift count to five bits, so a shift by 32 would leave all ones.
        uint mask = prefix == 0 ? 0 : 0xFFFFFFFFu << (32 - prefix);
        return $"{(mask >> 24) & 255}.{(mask >> 16) & 255}.{(mask >> 8) & 255}.{mask & 255}";
    }

    /// <summary>
    /// The three-dot rule rejects short forms such as "10.1", which IPAddress.TryParse would accept
    /// as IPv4.
    /// </summary>
    public static bool IsIpv4(string? s) =>
        s is not null && IPAddress.TryParse(s, out var a)
        && a.AddressFamily == AddressFamily.InterNetwork && s.Count(c => c == '.') == 3;

    /// <summary>
    /// First IPv4 on any active wireless interface, skipping 169.254.x.x link-local addresses,
    /// which mean no lease was obtained.
    /// </summary>
    private static string? WifiIp() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && n.OperationalStatus == OperationalStatus.Up)
            .Select(n => n.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString())
            .FirstOrDefault(ip => ip is not null && !ip.StartsWith("169.254."));

    private static string? CurrentIpv4(string iface)
    {
        // Null when no interface has this name, or when it has only link-local or no IPv4
        // addresses.
        var n = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == iface);
        return n?.GetIPProperties().UnicastAddresses
            .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254.")
                                 )?.Address.ToString();
    }

    /// <summary>The backend still answers (TCP 443 to <see cref="ProbeHost"/>) — via
    /// <paramref name="localIp"/> when given, so the path under test is the right NIC.</summary>
    public static async Task<bool> ReachableAsync(string? localIp, CancellationToken ct)
    {
        // Connects to the first resolved IPv4 address on port 443 within 5 s. Binding to port 0
        // lets the OS pick the local port. Cancellation by the caller is rethrown; the timeout and
        // every other failure give false.
        try
        {
            // probe the *name*, not a fixed IP
            var addrs = await Dns.GetHostAddressesAsync(ProbeHost, AddressFamily.InterNetwork, ct);
            if (addrs.Length == 0) return false;
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            if (localIp is not null) s.Bind(new IPEndPoint(IPAddress.Parse(localIp), 0));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            await s.ConnectAsync(addrs[0], 443, cts.Token);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    private static string? LoadLastId()
    {
        // Null when the file is missing or unreadable; the content is trimmed so a trailing
        // newline does not break the id comparison.
        try { return File.ReadAllText(Path.Combine(Paths.Monitoring, "net_last_id.txt")).Trim(); }
        catch { return null; }
    }
    private static void SaveLastId(string id)
    {
        // Write failures are ignored; the in-memory id still blocks repeats until the process
        // ends.
        try { File.WriteAllText(Path.Combine(Paths.Monitoring, "net_last_id.txt"), id); } catch { }
    }

    /// <summary>
    /// Milliseconds since the Unix epoch, used for every time field written here.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
