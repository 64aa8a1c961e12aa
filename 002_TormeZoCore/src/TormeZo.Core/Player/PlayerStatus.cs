using System.Text.Json;

namespace TormeZo.Core.Player;

/// <summary>
/// What the player reports about itself in its status file: its build, process id, when it started and last wrote the file, whether it
/// is audible and how often its renderer crashed.
/// </summary>
public sealed record PlayerStatusFile(string? Version, int? VersionCode, int? Pid, DateTime? UpdatedAtUtc, DateTime? StartedAtUtc,
    bool? Audible, int? RendererCrashes)
{
    /// <summary>
    /// Reads the file shared, so the player can go on rewriting it. Null if the file isn't there yet (a fresh install nobody has run)
    /// or can't be read.
    /// </summary>
    public static PlayerStatusFile? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var doc = JsonDocument.Parse(fs);
            return Parse(doc.RootElement);
        }
        catch { return null; }
    }

    /// <summary>
    /// Parses a status file that has already been read. Fields that are missing or of the wrong kind come back as null.
    /// </summary>
    internal static PlayerStatusFile Parse(JsonElement r)
    {
        string? Str(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        int? Int(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
        DateTime? When(string n) =>
            DateTime.TryParse(Str(n), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
                ? d : null;

        bool? audible = r.TryGetProperty("sound", out var s) && s.ValueKind == JsonValueKind.Object && s.TryGetProperty("audible", out var a)
            && a.ValueKind is JsonValueKind.True or JsonValueKind.False ? a.GetBoolean() : null;
        return new PlayerStatusFile(Str("version"), Int("versionCode"), Int("pid"), When("updatedAt"), When("startedAt"),
            Audible: audible, RendererCrashes: Int("rendererCrashes"));
    }
}

public static class PlayerStatusFileReader
{
    /// The player's current status file. Null if the file isn't there yet (a fresh install nobody has run).
    public static PlayerStatusFile? Current() => PlayerStatusFile.Read(Path.Combine(PlayerControl.Dir, "status.json"));
}

/// <summary>
/// Tray-side checks on the DRATANO PLAYER app: whether it runs, where it is installed and how recent its status file is.
/// </summary>
public static class PlayerProbe
{
    public const string ProcessName = "DRATANO PLAYER";

    /// <summary>How long the player's status file can go without an update before the tray stops believing what it says.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(120);

    public static bool IsRunning() => System.Diagnostics.Process.GetProcessesByName(ProcessName).Length > 0;

    /// <summary>Where the player was installed: the registry's InstallLocation first, then the folder of its UninstallString, then the
    /// default per-machine folder.</summary>
    public static string? FindExe(IEnumerable<Apps.InstalledApp> apps)
    {
        var app = Apps.InstalledApps.Find(apps, "net.dratano.windows");
        var dir = app?.InstallLocation;
        if (dir != null)
        {
            var exe = Path.Combine(dir.Trim('"'), "DRATANO PLAYER.exe");
            if (File.Exists(exe)) return exe;
        }
        var uninstallString = app?.UninstallString;
        if (uninstallString != null)
        {
            var loc = Path.GetDirectoryName(Apps.InstalledApps.SplitCommand(uninstallString).Exe);
            if (loc != null && File.Exists(Path.Combine(loc, "DRATANO PLAYER.exe"))) return Path.Combine(loc, "DRATANO PLAYER.exe");
        }
        var probe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProcessName, "DRATANO PLAYER.exe");
        return File.Exists(probe) ? probe : null;
    }

    /// <summary>Whether the player's status file is too old to count on: no file, no `updatedAt`, or one older than StaleAfter.</summary>
    public static bool IsStale(PlayerStatusFile? s, DateTime nowUtc) =>
        s?.UpdatedAtUtc is not { } updated || nowUtc - updated > StaleAfter;

    /// <summary>How many minutes the player says it has been running, or null when it gave no start time or its status file is stale.
    /// A negative elapsed time (a wrong clock on the device) counts as zero.</summary>
    public static int? RuntimeMinutes(PlayerStatusFile? s, DateTime nowUtc) =>
        s is { StartedAtUtc: { } started } && !IsStale(s, nowUtc)
            ? (int)Math.Max(0, (nowUtc - started).TotalMinutes)
            : null;
}
