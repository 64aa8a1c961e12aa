using System.Diagnostics.Eventing.Reader;
using System.Text;

namespace TormeZo.Core.Sys;

/// <summary>Event-log reads via wevtapi (XPath queries) — locale-independent.</summary>
public static class EventLogs
{
    private static readonly int[] BootIds = [6005, 6006, 6008, 41, 1074];

    public sealed record Entry(int Id, DateTime Time, string Provider, string Message);

    /// <summary>Classify how the session before the newest boot start (6005) in this
    /// newest-first list ended: planned (1074, with its message — logged before its 6006,
    /// so found just past it), clean (6006), unexpected (41 / 6008 — power loss or crash).</summary>
    public static string BootReason(IReadOnlyList<Entry> newestFirst)
    {
        var start = -1;
        for (var i = 0; i < newestFirst.Count; i++)
            if (newestFirst[i].Id == 6005) { start = i; break; }
        if (start < 0) return "unknown";
        for (var i = start + 1; i < newestFirst.Count; i++)
        {
            var e = newestFirst[i];
            switch (e.Id)
            {
                case 6007: continue;
                case 6005: return "unknown"; // an older start reached before any end
                case 41 or 6008: return "unexpected (power loss or crash)";
                case 1074: return "planned: " + Short(e.Message);
                case 6006 when i + 1 < newestFirst.Count && newestFirst[i + 1].Id == 1074: continue;
                case 6006: return "clean shutdown";
            }
        }
        return "unknown";
    }

    internal static string Short(string message)
    {
        var oneLine = message.Replace("\r", " ").Replace("\n", " ");
        return oneLine.Length > 160 ? oneLine[..160] + "…" : oneLine;
    }

    public static int BootCount(IReadOnlyList<Entry> entries, DateTime sinceUtc) =>
        entries.Count(e => e.Id == 6005 && e.Time.ToUniversalTime() >= sinceUtc);

    public static List<Entry> Read(string log, string xpath, int max)
    {
        var list = new List<Entry>();
        try
        {
            var query = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            EventRecord? rec;
            while (list.Count < max && (rec = reader.ReadEvent()) != null)
                using (rec)
                {
                    string msg;
                    try { msg = rec.FormatDescription() ?? ""; }
                    catch { msg = ""; }
                    list.Add(new Entry(rec.Id, rec.TimeCreated ?? DateTime.MinValue,
                        rec.ProviderName ?? "", msg));
                }
        }
        catch (Exception ex) { Log.Warn($"event log {log}: {ex.Message}"); }
        return list;
    }

    public static List<Entry> BootEvents(int max = 60) =>
        Read("System", "*[System[(" + string.Join(" or ", BootIds.Select(i => $"EventID={i}")) + ")]]", max);

    public static int AppCrashes24h(string exeName)
    {
        var cutoff = DateTime.UtcNow.AddHours(-24).ToString("o");
        var all = Read("Application",
            "*[System[(EventID=1000 or EventID=1002) and TimeCreated[@SystemTime>='" + cutoff + "']]]",
            500);
        return all.Count(e => e.Message.Contains(exeName, StringComparison.OrdinalIgnoreCase));
    }

    public static string Export(int perLog)
    {
        var sb = new StringBuilder();
        foreach (var log in new[] { "System", "Application" })
        {
            sb.AppendLine($"===== {log} (last {perLog}) =====");
            foreach (var e in Read(log, "*", perLog))
                sb.AppendLine($"{e.Time:yyyy-MM-dd HH:mm:ss} [{e.Id}] {e.Provider}: {e.Message.Replace("\r", " ").Replace("\n", " ")}");
        }
        return sb.ToString();
    }
}
