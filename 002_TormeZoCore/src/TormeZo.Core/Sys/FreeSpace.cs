namespace TormeZo.Core.Sys;

/// <summary>The `free_space` command: delete files older than a day from the
/// Windows temp, delivery-optimization and error-report folders and every
/// user's temp folder, and files older than an hour from the agent's
/// downloads folder.</summary>
public static class FreeSpace
{
    public static string Run()
    {
        var before = SystemInfo.SystemDrive();
        var cutoff = DateTime.UtcNow.AddDays(-1);
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var dirs = new List<string>
        {
            Path.Combine(windir, "Temp"),
            Path.Combine(windir, "SoftwareDistribution", "DeliveryOptimization"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Windows", "WER", "ReportArchive"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Windows", "WER", "ReportQueue"),
            Path.GetTempPath()
        };
        try
        {
            foreach (var u in Directory.GetDirectories(Path.Combine(Path.GetPathRoot(windir)!, "Users")))
                dirs.Add(Path.Combine(u, "AppData", "Local", "Temp"));
        }
        catch { }
        long removed = 0;
        foreach (var d in dirs.Distinct(StringComparer.OrdinalIgnoreCase))
            removed += Clean(d, cutoff);
        removed += Clean(Paths.Downloads, DateTime.UtcNow.AddHours(-1));
        var after = SystemInfo.SystemDrive();
        var freedMb = (long)Math.Round((after.FreeGb - before.FreeGb) * 1024);
        if (freedMb < 0) freedMb = removed / (1024 * 1024);
        Log.Info($"free_space: removed {removed / 1048576} MB of files, drive free {before.FreeGb} → {after.FreeGb} GB");
        return $"freed {freedMb} MB (temp + downloads, free now {(long)Math.Round(after.FreeGb * 1024)} MB)";
    }

    /// <summary>Delete files older than <paramref name="cutoffUtc"/> under
    /// <paramref name="dir"/> (best effort, skipping in-use files), then prune
    /// the directory tree bottom-up of any left empty. Returns bytes removed.</summary>
    public static long Clean(string dir, DateTime cutoffUtc)
    {
        long size = 0;
        if (!Directory.Exists(dir)) return 0;
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", new EnumerationOptions
                     {
                         RecurseSubdirectories = true, IgnoreInaccessible = true,
                         AttributesToSkip = FileAttributes.ReparsePoint
                     }))
            {
                try
                {
                    var fi = new FileInfo(f);
                    if (fi.LastWriteTimeUtc > cutoffUtc) continue;
                    var len = fi.Length;
                    fi.Attributes = FileAttributes.Normal;
                    fi.Delete();
                    size += len;
                }
                catch { /* in use / gone */ }
            }
            // prune empty directories bottom-up (longest paths first)
            foreach (var d in Directory.EnumerateDirectories(dir, "*", new EnumerationOptions
                     {
                         RecurseSubdirectories = true, IgnoreInaccessible = true,
                         AttributesToSkip = FileAttributes.ReparsePoint
                     }).OrderByDescending(d => d.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
                }
                catch { }
            }
        }
        catch { }
        return size;
    }
}
