using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TormeZo.Core.Apps;

/// <summary>One program as Windows lists it under ...\CurrentVersion\Uninstall; <see cref="Package"/> is its subkey name.</summary>
public sealed record InstalledApp(string Package, string Name, string? Version, string? Publisher,
    string? InstallLocation, string? UninstallString)
{
    /// <summary>The dashboard's app_list entry.</summary>
    public Dictionary<string, object> ToAppInfo() => new()
    {
        ["appName"] = Name,
        ["packageName"] = Package,
        ["appVersion"] = Version ?? "",
        ["versionName"] = Version ?? "",
    };
}

/// <summary>The installed programs, read from the registry's Uninstall keys.</summary>
public static class InstalledApps
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// HKLM in the 64- and 32-bit views, then every loaded user hive (per-user installs), one entry per
    /// package (the first found wins). System components, entries without a DisplayName and updates of
    /// another entry are left out. Empty where there is no registry; never throws.
    /// </summary>
    public static List<InstalledApp> All()
    {
        // registry key names are case-insensitive
        var found = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                Read(hklm, UninstallKey, found);
            }
            // HKCU\Software is not redirected for 32-bit programs, so one view of each hive is enough
            using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            foreach (var sid in users.GetSubKeyNames())
                if (!sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase))
                    Read(users, sid + @"\" + UninstallKey, found);
        }
        catch { /* keep what was read */ }
        return found.Values.ToList();
    }

    /// <summary>Reads one Uninstall key; an unreadable hive or entry is skipped.</summary>
    private static void Read(RegistryKey root, string path, Dictionary<string, InstalledApp> into)
    {
        RegistryKey? uninstall;
        try { uninstall = root.OpenSubKey(path); }
        catch { return; }
        if (uninstall == null) return;
        using (uninstall)
        {
            string[] packages;
            try { packages = uninstall.GetSubKeyNames(); }
            catch { return; }
            foreach (var package in packages)
            {
                if (into.ContainsKey(package)) continue;
                try
                {
                    using var k = uninstall.OpenSubKey(package);
                    if (k == null || Str(k, "SystemComponent") == "1") continue;
                    if (Str(k, "DisplayName") is not { } name) continue;
                    // patches and hotfixes of another entry are not programs of their own
                    if (Str(k, "ParentKeyName") != null) continue;
                    if (Str(k, "ReleaseType") is { } rt && (rt.Contains("update", StringComparison.OrdinalIgnoreCase)
                                                            || rt.Contains("hotfix", StringComparison.OrdinalIgnoreCase))) continue;
                    into[package] = new InstalledApp(package, name, Str(k, "DisplayVersion"), Str(k, "Publisher"),
                        Str(k, "InstallLocation"), Str(k, "UninstallString"));
                }
                catch { /* an entry we may not read */ }
            }
        }
    }

    private static string? Str(RegistryKey k, string name) =>
        k.GetValue(name)?.ToString()?.Trim() is { Length: > 0 } s ? s : null;

    /// <summary>A hash of every package and version, independent of the order the registry gave them in.</summary>
    public static string Signature(IEnumerable<InstalledApp> apps)
    {
        var text = string.Join("\n", apps.Select(a => a.Package + "\t" + a.Version).Order(StringComparer.Ordinal));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>The apps whose package or display name is in <paramref name="watch"/> (the set's comparer decides case).</summary>
    public static IEnumerable<InstalledApp> Watched(IEnumerable<InstalledApp> all, ISet<string> watch) =>
        all.Where(a => watch.Contains(a.Package) || watch.Contains(a.Name));

    public static InstalledApp? Find(IEnumerable<InstalledApp> apps, string package) =>
        apps.FirstOrDefault(a => string.Equals(a.Package, package, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The program and the arguments of a command line such as an UninstallString:
    /// <c>"C:\a b\x.exe" /S</c> → (<c>C:\a b\x.exe</c>, <c>/S</c>). Unquoted, the path may still hold spaces
    /// (<c>C:\Program Files\x\un.exe /S</c>), so it ends after the first word ending in .exe, else at the first space.
    /// </summary>
    public static (string Exe, string Args) SplitCommand(string commandLine)
    {
        var s = commandLine.Trim();
        if (s.StartsWith('"'))
        {
            var close = s.IndexOf('"', 1);
            return close < 0 ? (s[1..].Trim(), "") : (s[1..close].Trim(), s[(close + 1)..].Trim());
        }
        for (var i = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); i >= 0;
             i = s.IndexOf(".exe", i + 1, StringComparison.OrdinalIgnoreCase))
        {
            var end = i + 4;
            if (end == s.Length || char.IsWhiteSpace(s[end])) return (s[..end].Trim(), s[end..].Trim());
        }
        var space = s.IndexOf(' ');
        return space < 0 ? (s, "") : (s[..space].Trim(), s[space..].Trim());
    }
}
