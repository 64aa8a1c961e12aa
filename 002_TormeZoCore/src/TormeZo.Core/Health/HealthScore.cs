namespace TormeZo.Core.Health;

/// <summary>
/// Device health score from 0 to 100; higher is better. Bands: good from 80, fair from 60,
/// warning from 40, critical below.
/// </summary>
public static class HealthScore
{
    // Negative inputs are "unknown", not "bad" (no network adapter, RAM query failed, no battery on
    // a desktop, and so on): never penalize what we could not measure.
    public sealed class Snapshot
    {
        public int Crashes24h;
        public int BootCount24h;
        public long UptimeHours;
        public double StorageFreePercent = -1;
        public long RamFreeMb = -1;
        public long LatencyMs = -1;
        public double PacketLossPercent = -1;
        public int CpuUsagePercent = -1;
        public int CpuTemperatureC = -1;
    }

    public static (int Score, string Status) Compute(Snapshot s)
    {
        var score = 100;

        if (s.Crashes24h > 5) score -= 20;

        if (s.StorageFreePercent >= 0)
        {
            if (s.StorageFreePercent < 15) score -= 15;
            else if (s.StorageFreePercent < 30) score -= 7;
        }

        if (s.RamFreeMb >= 0 && s.RamFreeMb < 200) score -= 10;

        if (s.LatencyMs >= 0 && s.LatencyMs > 500) score -= 10;
        if (s.PacketLossPercent >= 0 && s.PacketLossPercent > 5) score -= 10;

        if (s.CpuTemperatureC >= 0 && s.CpuTemperatureC > 80) score -= 10;
        if (s.CpuUsagePercent >= 0 && s.CpuUsagePercent > 90) score -= 5;

        if (s.UptimeHours < 1) score -= 5;
        if (s.BootCount24h > 3) score -= 5;

        score = Math.Clamp(score, 0, 100);
        return (score, StatusFromScore(score));
    }

    public static string StatusFromScore(int score) => score switch
    {
        >= 80 => "good",
        >= 60 => "fair",
        >= 40 => "warning",
        _ => "critical",
    };

    public static string StorageHealth(double freePercent) =>
        StatusFromScore(freePercent >= 30 ? 100 : freePercent >= 15 ? 50 : 20);
}
