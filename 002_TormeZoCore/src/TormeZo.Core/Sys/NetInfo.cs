/*
 * Builds a snapshot of this host's network state for a payload dictionary and runs reachability
 * checks. ActiveInterface picks the interface carrying the IPv4 default route. Collect labels that
 * interface through TypeOf and adds its addresses, DNS, MAC and, on Wi-Fi, the netsh readings
 * parsed by ParseWlan. It then records every up interface's IPv4 address. The async checks link
 * the caller's token to a private timeout, rethrow only the caller's cancellation and turn other
 * failures into neutral results.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace TormeZo.Core.Sys;

/// <summary>Network interface snapshot, internet check, connection quality and public IP.</summary>
public static partial class NetInfo
{
    public const string CheckHost = "api.dratano.net";

    /// <summary>
    /// The interface carrying the internet connection: up, not loopback or tunnel, with an IPv4 gateway,
    /// lowest IPv4 interface index first.
    /// </summary>
    public static NetworkInterface? ActiveInterface()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(n => (n, p: n.GetIPProperties()))
                .Where(x => x.p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                .OrderBy(x => x.p.GetIPv4Properties()?.Index ?? int.MaxValue)
                .Select(x => x.n)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// A null interface makes the null-conditional yield null, which reaches the "none" arm;
    /// unlisted types, tunnels included, give "other".
    /// </summary>
    public static string TypeOf(NetworkInterface? n) => n?.NetworkInterfaceType switch
    {
        NetworkInterfaceType.Wireless80211 => "wifi",
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => "ethernet",
        NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "mobile",
        NetworkInterfaceType.Ppp => "vpn",
        null => "none",
        _ => "other",
    };

    /// <summary>Upper-case network type value for a NetInfo type.</summary>
    public static string DeviceDataType(string netInfoType) => netInfoType switch
    {
        "ethernet" => "ETHERNET",
        "wifi" => "WIFI",
        "mobile" => "CELLULAR",
        "vpn" => "VPN",
        "none" => "NONE",
        _ => "OTHER",
    };

    /// <summary>The network/info payload fragments this host can compute.</summary>
    public static Dictionary<string, object?> Collect(bool? validated = null)
    {
        var d = new Dictionary<string, object?>();
        // With no active interface, only type, ips, validated, check_host and time can appear.
        var n = ActiveInterface();
        var type = TypeOf(n);
        d["type"] = type;
        if (n != null)
        {
            var props = n.GetIPProperties();
            d["iface"] = n.Name;
            // Only the first IPv4 unicast address and the first IPv4 gateway are reported.
            var ip = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            if (ip != null) { d["local_ip"] = ip.Address.ToString(); d["prefix"] = ip.PrefixLength; }
            var gw = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
            if (gw != null) d["gateway"] = gw.Address.ToString();
            var dns = props.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();
            if (dns.Count > 0) d["dns"] = dns;
            d["mac_real"] = FormatMac(n.GetPhysicalAddress());
            if (type == "wifi")
            {
                var (ssid, signal) = Wifi();
                if (!string.IsNullOrEmpty(ssid)) d["ssid"] = ssid;
                // For example, 70 % gives 70/2-100 = -65 dBm; the range check omits rssi when
                // netsh reported no signal or a value above 100.
                if (signal is >= 0 and <= 100) d["rssi"] = SignalToRssi(signal.Value);
            }
        }

        var ips = new Dictionary<string, string>();
        try
        {
            // Unlike ActiveInterface, this loop keeps tunnels and interfaces without a gateway; if
            // two names sanitize to the same key, the later address wins.
            foreach (var i in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (i.OperationalStatus != OperationalStatus.Up || i.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var a = i.GetIPProperties().UnicastAddresses.FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork);
                if (a != null) ips[SafeKey(i.Name)] = a.Address.ToString();
            }
        }
        catch { }
        if (ips.Count > 0) d["ips"] = ips;
        // A null argument leaves validated out rather than storing null.
        if (validated != null) d["validated"] = validated;
        d["check_host"] = CheckHost;
        d["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return d;
    }

    /// <summary>Maps signal quality 0..100 % to -100..-50 dBm.</summary>
    public static int SignalToRssi(int qualityPercent) => Math.Clamp(qualityPercent, 0, 100) / 2 - 100;

    /// <summary>
    /// For example, "Wi-Fi.2" becomes "Wi-Fi_2"; spaces and all other characters are kept.
    /// </summary>
    public static string SafeKey(string s) => Regex.Replace(s, @"[.$#\[\]/]", "_");

    public static string FormatMac(PhysicalAddress a)
    {
        var b = a.GetAddressBytes();
        // For example, bytes 0A and FF give "0A:FF"; an interface with no hardware address gives
        // an empty string.
        return b.Length == 0 ? "" : string.Join(':', b.Select(x => x.ToString("X2")));
    }

    /// <summary>Current Wi Fi SSID and signal quality % (null on Ethernet or any failure). Reads "netsh wlan show interfaces" — the top-level Signal (%) line, not the BSSID list under it.</summary>
    public static (string? Ssid, int? Signal) Wifi()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", "wlan show interfaces")
                { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi)!;
            // Output is read to the end before waiting so the child cannot block on a full pipe; a
            // null process or any exception returns two nulls.
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return ParseWlan(text);
        }
        catch { return (null, null); }
    }

    internal static (string? Ssid, int? Signal) ParseWlan(string output)
    {
        string? ssid = null; int? signal = null;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            // The ^ anchor keeps "BSSID" lines from matching; for both fields the first match
            // wins, so later lines cannot overwrite them.
            var m = SsidLine().Match(line);
            if (m.Success && ssid == null) ssid = m.Groups[1].Value.Trim();
            var s = SignalLine().Match(line);
            if (s.Success && signal == null) signal = int.Parse(s.Groups[1].Value);
        }
        return (ssid, signal);
    }

    [GeneratedRegex(@"^SSID\s*:\s*(.+)$")]
    private static partial Regex SsidLine();
    /// <summary>
    /// For example, "Signal : 87%" yields 87; with at most three digits, int.Parse cannot overflow.
    /// </summary>
    [GeneratedRegex(@":\s*(\d{1,3})\s*%\s*$")]
    private static partial Regex SignalLine();

    // ---- Internet, latency, packet loss, public IP ----

    /// <summary>GET against the API host; any status below 500 counts as healthy.</summary>
    public static async Task<bool> InternetOkAsync(HttpClient http, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout cancels cts, not ct, so only caller cancellation is rethrown. Timeouts
            // and network errors return false, while any status below 500, even 404, returns true.
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            using var r = await http.GetAsync("https://api.dratano.net/", cts.Token);
            return (int)r.StatusCode < 500;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    /// <summary>5 TCP connect probes to port 443: median ms and packet loss %.</summary>
    public static async Task<(long Ms, double Loss)> QualityAsync(CancellationToken ct)
    {
        var times = new List<long>();
        for (var i = 0; i < 5; i++)
        {
            // The timing also covers client creation and the host-name resolution inside
            // ConnectAsync; a probe that fails or exceeds 3 seconds is simply not recorded.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var c = new TcpClient();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(3));
                await c.ConnectAsync(CheckHost, 443, cts.Token);
                times.Add(sw.ElapsedMilliseconds);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* lost */ }
        }
        times.Sort();
        // Count/2 picks the upper middle for even counts: samples 10, 12, 15, 30 give 15 ms and
        // loss 100*(5-4)/5 = 20.0 %. With no successes the result is -1 ms and 100.0 %.
        return (times.Count == 0 ? -1 : times[times.Count / 2], Math.Round(100.0 * (5 - times.Count) / 5.0, 1));
    }

    /// <summary>Carrier-side IP from api.ipify.org. null on failure.</summary>
    public static async Task<string?> PublicIpAsync(HttpClient http, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            var s = (await http.GetStringAsync("https://api.ipify.org", cts.Token)).Trim();
            // Only a body that parses as an IPv4 or IPv6 address is returned, so any other text
            // yields null.
            return IPAddress.TryParse(s, out _) ? s : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }
}
