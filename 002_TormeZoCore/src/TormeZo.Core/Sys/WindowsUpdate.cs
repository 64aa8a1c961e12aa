namespace TormeZo.Core.Sys;

public static class WindowsUpdate
{
    // Reads the pending updates over the Windows Update Agent COM API. COM is
    // late-bound (dynamic) so the agent builds and runs the same with or without
    // the Windows SDK.
    public sealed record Pending(string Title, string Kb, bool Downloaded, bool RebootLikely,
                          string Severity, bool Upgrade = false);

    // Probes online with its own session/searcher instead of the service's
    // scheduled scan, so the panel can show "checked Xm ago" and a Scan button
    // gives immediate feedback.
    public static List<Pending> Scan()
    {
        var res = new List<Pending>();
        dynamic s = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"))!;
        s.ClientApplicationID = "DRATANO Monitoring";
        dynamic searcher = s.CreateUpdateSearcher();
        dynamic r = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Software'");
        for (int i = 0, n = (int)r.Updates.Count; i < n; i++)
        {
            var u = r.Updates.Item(i);

            string? kb = null;
            try { if (u.KBArticleIDs.Count > 0) kb = "KB" + (string)u.KBArticleIDs.Item(0); }
            catch { }
            string severity = "";
            try { severity = (string)u.MsrcSeverity ?? ""; }
            catch { }

            res.Add(new Pending(
                (string)u.Title, kb, (bool)u.IsDownloaded,
                (int)u.InstallationBehavior.RebootBehavior != 0, severity,
                IsUpgrade((string)u.Title, Categories(u))));
        }
        return res;
    }

    // Spotting a Windows upgrade is the one classification worth getting right:
    // the install action skips these unless it is asked to include them.
    public static bool IsUpgrade(string title, IEnumerable<string> categories)
        => categories.Any(c => c.Equals("Upgrades", StringComparison.OrdinalIgnoreCase))
           || title.StartsWith("Feature update", StringComparison.OrdinalIgnoreCase)
           || System.Text.RegularExpressions.Regex.IsMatch(title, @"^Windows 1\d, version \w+",
                  System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    private static List<string> Categories(dynamic u)
    {
        var cats = new List<string>();
        try
        {
            for (int i = 0, n = (int)u.Categories.Count; i < n; i++)
                cats.Add((string)u.Categories.Item(i).Name);
        }
        catch { }
        return cats;
    }

    // Downloads and installs pending updates via the Update COM API. Upgrades
    // are skipped unless includeUpgrades is set. Returns a summary string for the log.
    public static string InstallAll(Action<string>? progress = null, bool includeUpgrades = false)
    {
        dynamic s = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"))!;
        s.ClientApplicationID = "DRATANO Monitoring";
        dynamic searcher = s.CreateUpdateSearcher();
        dynamic r = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Software'");
        int found = (int)r.Updates.Count;
        if (found == 0) return "no updates";

        dynamic toInstall = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"))!;
        int left = 0;
        for (int i = 0; i < found; i++)
        {
            var u = r.Updates.Item(i);
            bool skip = !includeUpgrades && IsUpgrade((string)u.Title, Categories(u));
            if (skip) { left++; continue; }
            try { if (!(bool)u.EulaAccepted) u.AcceptEula(); } catch { }
            toInstall.Add(u);
        }

        int n = (int)toInstall.Count;
        if (n == 0)
            return left > 0
                ? $"nothing to install ({left} Windows upgrade(s) left - wu_install:all installs them)"
                : "no updates";

        progress?.Invoke($"downloading {n} update(s)");
        var dl = s.CreateUpdateDownloader();
        dl.Updates = toInstall;
        dl.Download();

        progress?.Invoke($"installing {n} update(s)");
        var inst = s.CreateUpdateInstaller();
        inst.Updates = toInstall;
        dynamic r2 = inst.Install();

        int result = (int)r2.ResultCode;
        bool reboot = (bool)r2.RebootRequired;
        // ResultCode follows the COM OperationResultCode values.
        string label = result switch
        {
            2 => "installed",
            3 => "installed with errors",
            4 => "failed",
            5 => "aborted",
            _ => $"result {result}",
        };
        return $"{n} update(s) {label}{(reboot ? " - restart needed" : "")}"
             + (left > 0 ? $"; {left} Windows upgrade(s) not installed" : "");
    }

    // A null list (scan failed or not run) leaves the pending fields out
    // rather than reporting "no updates".
    public static Dictionary<string, object?> Status(List<Pending>? pending)
    {
        var st = new Dictionary<string, object?>
        {
            ["reboot_pending"] = RebootPending(),
            ["checked_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        if (pending != null)
        {
            st["pending_count"] = pending.Count;
            st["pending"] = pending.Take(25).Select(p => new Dictionary<string, object?>
            {
                ["title"] = p.Title.Length > 160 ? p.Title[..160] : p.Title,
                ["kb"] = p.Kb,
                ["downloaded"] = p.Downloaded,
                ["severity"] = p.Severity,
                ["upgrade"] = p.Upgrade,
            }).ToList();
        }
        try
        {
            dynamic s = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"))!;
            dynamic searcher = s.CreateUpdateSearcher();
            int total = (int)searcher.GetTotalHistoryCount();
            if (total > 0)
            {
                dynamic hist = searcher.QueryHistory(0, Math.Min(total, 30));
                for (int i = 0, n = (int)hist.Count; i < n; i++)
                {
                    dynamic h = hist.Item(i);
                    if ((int)h.ResultCode != 2) continue;
                    // History dates already are UTC (of unspecified kind) and are written as millis.
                    st["last_install"] = new DateTimeOffset(DateTime.SpecifyKind((DateTime)h.Date, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                    st["last_install_title"] = (string)h.Title;
                    break;
                }
            }
        }
        catch (Exception e) { st["history_error"] = e.Message; }

        // The same values SetActiveHours writes.
        try
        {
            using var au = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings");
            if (au?.GetValue("ActiveHoursStart") is int start
                && au.GetValue("ActiveHoursEnd") is int end)
                st["active_hours"] = $"{start:00}:00-{end:00}:00";
        }
        catch { }
        return st;
    }

    // A feature update that is staged but not yet committed: either setup reports
    // full progress without a host error, or the NewOS kernel is in place at setup
    // phase 6 or later with no setup running and no host error.
    public static bool UpgradeStaged()
    {
        try
        {
            if (!System.IO.Directory.Exists(System.IO.Path.Combine(
                    System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "$WINDOWS.~BT", "Sources")))
                return false;

            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var vol = hklm.OpenSubKey(@"SYSTEM\Setup\MoSetup\Volatile");
            if (vol?.GetValue("SetupProgress") is int prog && prog >= 100
                && (vol.GetValue("SetupHostResult") is not int res || res == 0))
                return true;

            var newOs = System.IO.Path.Combine(System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\",
                "$WINDOWS.~BT", "NewOS", "Windows", "System32", "ntoskrnl.exe");
            return vol?.GetValue("SetupPhase") is int phase && phase >= 6
                && System.IO.File.Exists(newOs) && !SetupRunning()
                && (vol.GetValue("SetupHostResult") is not int r || r == 0);
        }
        catch { return false; }
    }

    private static string BtDir => System.IO.Path.Combine(
        System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "$WINDOWS.~BT");

    // An upgrade attempt that left its $WINDOWS.~BT folder behind with a setup
    // error, while no setup is running and nothing is staged.
    public static bool UpgradeBroken()
    {
        try
        {
            if (!System.IO.Directory.Exists(BtDir) || SetupRunning() || UpgradeStaged()) return false;
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var vol = hklm.OpenSubKey(@"SYSTEM\Setup\MoSetup\Volatile");
            return vol?.GetValue("SetupHostResult") is int r && r != 0;
        }
        catch { return false; }
    }

    // Removes the folder a failed upgrade left behind.
    //   dism.exe /Cleanup-Wim - releases mounted images first
    //   takeown + icacls      - only when a plain delete is refused
    public static string CleanFailedUpgrade()
    {
        void Run(string exe, string args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
                    { UseShellExecute = false, CreateNoWindow = true };
                using var p = System.Diagnostics.Process.Start(psi);
                p?.WaitForExit(600_000);
            }
            // Best effort: a repair that did not run still leaves the deletes to prove it.
            catch { }
        }

        var sys = Environment.SystemDirectory;
        long bytes = 0;
        try
        {
            var di = new System.IO.DirectoryInfo(BtDir);
            bytes = di.EnumerateFiles("*", System.IO.SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch { }

        Run(System.IO.Path.Combine(sys, "dism.exe"), "/Cleanup-Wim");

        try { DeleteTree(BtDir); }
        catch
        {
            Run(System.IO.Path.Combine(sys, "takeown.exe"),
                "/F \"" + BtDir + "\" /R /D Y");
            Run(System.IO.Path.Combine(sys, "icacls.exe"),
                "\"" + BtDir + "\" /grant *S-1-5-18:F /T /C /Q");
            try { DeleteTree(BtDir); }
            catch (Exception e) { return "error: could not remove the failed upgrade (" + e.Message + ")"; }
        }
        try
        {
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            // Clears the stale setup state of the removed run.
            hklm.DeleteSubKeyTree(@"SYSTEM\Setup\MoSetup\Volatile", throwOnMissingSubKey: false);
        }
        catch { }
        return $"removed a failed Windows upgrade attempt ({bytes / 1_073_741_824.0:0.0} GB)";
    }

    private static void DeleteTree(string dir)
    {
        if (!System.IO.Directory.Exists(dir)) return;
        foreach (var p in new System.IO.DirectoryInfo(dir)
                     .EnumerateFileSystemInfos("*", System.IO.SearchOption.AllDirectories))
        {
            try { p.Attributes = System.IO.FileAttributes.Normal; } catch { }
        }
        System.IO.Directory.Delete(dir, true);
    }

    // Finishes a staged feature upgrade by running the newest downloaded
    // WindowsUpdateBox.exe with /Update /Finalize. Failures come back as strings.
    public static string FinalizeUpgrade(TimeSpan timeout)
    {
        try
        {
            var root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "SoftwareDistribution", "Download");
            var box = System.IO.Directory.Exists(root)
                ? new System.IO.DirectoryInfo(root).EnumerateFiles("WindowsUpdateBox.exe",
                        System.IO.SearchOption.AllDirectories)
                    .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                : null;
            if (box == null) return "error: WindowsUpdateBox.exe not found (run Upgrade Windows again)";

            var psi = new System.Diagnostics.ProcessStartInfo(box.FullName, "/Update /Finalize")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = box.DirectoryName! };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return "error: WindowsUpdateBox.exe did not start";
            if (!p.WaitForExit((int)timeout.TotalMilliseconds))
                return $"finalize still running after {timeout.TotalMinutes:0} min";
            return p.ExitCode == 0 ? "finalized" : $"finalize exit 0x{p.ExitCode:X}";
        }
        catch (Exception e) { return "error: " + e.Message; }
    }

    public static bool SetupRunning()
    {
        try { return System.Diagnostics.Process.GetProcessesByName("SetupHost").Length > 0; }
        catch { return false; }
    }

    // A staged feature upgrade counts as a pending restart, as do the usual
    // update, servicing and file-rename markers.
    public static bool RebootPending()
    {
        if (UpgradeStaged()) return true;
        try
        {
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")) if (k != null) return true;
            using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")) if (k != null) return true;
            using var sm = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            return sm?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 };
        }
        catch { return false; }
    }

    // Active hours keep Windows from restarting inside a block you choose.
    public static string SetActiveHours(int startHour, int endHour)
    {
        if (startHour < 0 || startHour > 23 || endHour < 0 || endHour > 23)
            return "error: hours must be 0-23";
        using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
            .CreateSubKey(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings");
        k.SetValue("ActiveHoursStart", startHour, Microsoft.Win32.RegistryValueKind.DWord);
        k.SetValue("ActiveHoursEnd", endHour, Microsoft.Win32.RegistryValueKind.DWord);
        // SmartActiveHoursState must be off or Windows quietly adjusts the window itself.
        k.SetValue("SmartActiveHoursState", 0, Microsoft.Win32.RegistryValueKind.DWord);
        return $"active hours {startHour:00}:00-{endHour:00}:00";
    }
}
