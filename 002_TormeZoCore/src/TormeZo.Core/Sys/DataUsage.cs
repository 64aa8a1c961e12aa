using System.Net.NetworkInformation;

namespace TormeZo.Core.Sys;

/// <summary>
/// Bytes received and sent per day and connection kind (mdm/data_usage/{mac}), summed from the
/// interfaces' raw counters between two readings.
/// </summary>
public static class DataUsage
{
    private const int KeepDays = 31;

    /// <summary>One interface's raw counters at one reading.</summary>
    public sealed record Counter(string Id, string Kind, long Rx, long Tx);

    /// <summary>data_usage.json: per day ("yyyy-MM-dd") and kind {rx, tx}, and the last raw {rx, tx} per interface id.</summary>
    public sealed class Store
    {
        public Dictionary<string, Dictionary<string, long[]>> Days { get; set; } = new();
        public Dictionary<string, long[]> Last { get; set; } = new();
    }

    private static string FilePath => Path.Combine(Paths.Monitoring, "data_usage.json");

    /// <summary>lan, wifi or mobile, from NetInfo's kinds; null for what is not counted (loopback, tunnels, anything else).</summary>
    public static string? Kind(NetworkInterface n) => NetInfo.TypeOf(n) switch
    {
        "ethernet" => "lan",
        "wifi" => "wifi",
        "mobile" => "mobile",
        _ => null,
    };

    /// <summary>The raw counters of every interface that is up and of a counted kind.</summary>
    public static List<Counter> ReadCounters()
    {
        var list = new List<Counter>();
        NetworkInterface[] all;
        try { all = NetworkInterface.GetAllNetworkInterfaces(); }
        catch { return list; }
        foreach (var n in all)
        {
            try
            {
                if (n.OperationalStatus != OperationalStatus.Up || Kind(n) is not { } kind) continue;
                var s = n.GetIPStatistics();
                list.Add(new Counter(n.Id, kind, s.BytesReceived, s.BytesSent));
            }
            catch { /* an adapter that went away mid-read */ }
        }
        return list;
    }

    /// <summary>The stored usage; a missing or unreadable file starts a new store.</summary>
    public static Store Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new Store();
            return Json.Deserialize<Store>(File.ReadAllText(FilePath)) ?? new Store();
        }
        catch { return new Store(); }
    }

    public static void Save(Store store) => File.WriteAllText(FilePath, Json.Serialize(store));

    /// <summary>
    /// Adds each interface's growth since its last reading to <paramref name="day"/> under its kind.
    /// The first reading of an interface adds 0; a counter below its last value (reset by a reboot)
    /// adds its new value. Keeps the last 31 days.
    /// </summary>
    public static void Accumulate(Store store, string day, IEnumerable<Counter> counters)
    {
        if (!store.Days.TryGetValue(day, out var kinds) || kinds == null) store.Days[day] = kinds = new();
        foreach (var c in counters)
        {
            long rx = 0, tx = 0;
            if (store.Last.TryGetValue(c.Id, out var last) && last is { Length: 2 })
            {
                rx = c.Rx >= last[0] ? c.Rx - last[0] : c.Rx;
                tx = c.Tx >= last[1] ? c.Tx - last[1] : c.Tx;
            }
            store.Last[c.Id] = [c.Rx, c.Tx];
            if (!kinds.TryGetValue(c.Kind, out var sum) || sum is not { Length: 2 }) kinds[c.Kind] = sum = new long[2];
            sum[0] += rx;
            sum[1] += tx;
        }
        // "yyyy-MM-dd" sorts by date as plain text
        foreach (var old in store.Days.Keys.OrderByDescending(k => k, StringComparer.Ordinal).Skip(KeepDays).ToList())
            store.Days.Remove(old);
    }

    /// <summary>One day as the RTDB holds it: {kind: {rx, tx}, ..., total} with total = every rx + tx.</summary>
    public static Dictionary<string, object> DayRecord(Dictionary<string, long[]> day)
    {
        var r = new Dictionary<string, object>();
        long total = 0;
        foreach (var (kind, v) in day)
        {
            r[kind] = new Dictionary<string, long> { ["rx"] = v[0], ["tx"] = v[1] };
            total += v[0] + v[1];
        }
        r["total"] = total;
        return r;
    }
}
