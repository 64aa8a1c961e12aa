using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace TormeZo.Core.Sys;

/// <summary>Deep hardware snapshot + the canonical 8-hex hash basis.
/// Deterministic facts only.</summary>
public static class HwFingerprint
{
    public static Dictionary<string, object?> Collect()
    {
        var o = new Dictionary<string, object?> { ["os"] = "windows" };
        SystemInfo.Wmi("SELECT Manufacturer, Model, SystemFamily FROM Win32_ComputerSystem", m =>
        {
            o["manufacturer"] = S(m["Manufacturer"]);
            o["model"] = S(m["Model"]);
        });
        SystemInfo.Wmi("SELECT Manufacturer, Product FROM Win32_BaseBoard", m =>
            o["board"] = (S(m["Manufacturer"]) + " " + S(m["Product"])).Trim());
        SystemInfo.Wmi("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate, SerialNumber FROM Win32_BIOS", m =>
        {
            o["bios"] = (S(m["Manufacturer"]) + " " + S(m["SMBIOSBIOSVersion"])).Trim();
            o["bios_date"] = S(m["ReleaseDate"]).Length >= 8 ? S(m["ReleaseDate"])[..8] : S(m["ReleaseDate"]);
        });
        SystemInfo.Wmi("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", m =>
        {
            o["platform"] = S(m["Name"]);
            o["cpu_cores"] = Convert.ToInt32(m["NumberOfCores"] ?? 0);
            o["cpu_threads"] = Convert.ToInt32(m["NumberOfLogicalProcessors"] ?? 0);
        });
        var gpus = new List<string>();
        SystemInfo.Wmi("SELECT Name, DriverVersion FROM Win32_VideoController", m =>
            gpus.Add(S(m["Name"]) + " (" + S(m["DriverVersion"]) + ")"));
        o["gpu"] = string.Join("; ", gpus);
        var ram = new List<string>();
        long ramBytes = 0;
        SystemInfo.Wmi("SELECT Capacity, Speed, Manufacturer FROM Win32_PhysicalMemory", m =>
        {
            var cap = Convert.ToInt64(m["Capacity"] ?? 0L);
            ramBytes += cap;
            ram.Add($"{cap / (1024L * 1024 * 1024)} GB {S(m["Speed"])} MHz {S(m["Manufacturer"])}".Trim());
        });
        o["ram_total_mb"] = ramBytes / (1024 * 1024);
        o["ram_modules"] = string.Join("; ", ram);
        var disks = new List<string>();
        try
        {
            using var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                "SELECT FriendlyName, MediaType, Size, HealthStatus FROM MSFT_PhysicalDisk");
            foreach (ManagementObject m in s.Get())
            {
                var media = Convert.ToInt32(m["MediaType"] ?? 0) switch
                {
                    3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "disk"
                };
                var health = Convert.ToInt32(m["HealthStatus"] ?? 5) switch
                {
                    0 => "healthy", 1 => "warning", 2 => "unhealthy", _ => "unknown"
                };
                disks.Add($"{S(m["FriendlyName"])} {media} {Convert.ToInt64(m["Size"] ?? 0L) / 1_000_000_000} GB {health}");
            }
        }
        catch { }
        o["disks"] = string.Join("; ", disks);
        o["storage_type"] = disks.Any(d => d.Contains(" SSD ")) ? "ssd"
            : disks.Any(d => d.Contains(" HDD ")) ? "hdd" : "unknown";
        var basis = Basis(o);
        o["hw_hash"] = Hash(basis);
        o["hw_hash_basis"] = basis;
        o["source"] = "wmi";
        o["collected_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        o["collector_version"] = AgentInfo.Version;
        return o;
    }

    /// <summary>The one canonical hash basis — the gpu list is split on the
    /// "; " separator and each entry stripped of its driver version.</summary>
    public static string Basis(IReadOnlyDictionary<string, object?> o)
    {
        string V(string k) => o.TryGetValue(k, out var v) ? v?.ToString() ?? "" : "";
        var gpu = string.Join(",", V("gpu").Split("; ").Select(g => g.Split(" (")[0]));
        return $"manufacturer={V("manufacturer")};model={V("model")};board={V("board")};" +
               $"cpu={V("platform")};ram_mb={V("ram_total_mb")};gpu={gpu}";
    }

    public static string Hash(string basis) =>
        Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(basis)))[..8];

    private static string S(object? v) => v?.ToString()?.Trim() ?? "";
}
