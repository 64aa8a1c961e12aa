/*
 * Collects Windows system facts: the OS version from the registry; hardware, display, monitor and
 * temperature data from WMI; and memory, CPU load, power state and the console user from native
 * calls. It can also change the time zone and the console user's clock format. Most readers catch
 * their failures and return empty strings, zero, -1 or null rather than throwing, and the WMI
 * queries share the Wmi helper, which logs and swallows errors. TimeSettings builds on
 * ConsoleUser: the user name is translated to a SID, and that SID locates the user's hive under
 * HKEY_USERS for reading and writing the time format.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;


namespace TormeZo.Core.Sys
{
    public static class SystemInfo
    {
        public sealed record OsInfo(
            string Name, string Edition, string DisplayVersion,
            string Build, int Ubr, string Arch);

        public static OsInfo Os()
        {
            try
            {
                // The 64-bit view is opened so a 32-bit process still reads the real values. If
                // the key is missing, StringValue tolerates the null key, so every field comes
                // back empty and the name becomes "Windows" instead of taking the catch fallback.
                // Only a thrown exception reaches the fallback.
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                  .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")!;
                var build = StringValue(k, "CurrentBuildNumber");
                // A UBR value that is missing or not numeric fails TryParse and leaves ubr at 0.
                int.TryParse(StringValue(k, "UBR"), out var ubr);
                return new OsInfo(OsName(StringValue(k, "ProductName"), build), StringValue(k, "EditionID"),
                                  StringValue(k, "DisplayVersion"), build, ubr,
                                  RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
            }
            catch { return new OsInfo("Windows", "", "", Environment.OSVersion.Version.Build.ToString(), 0, "x64"); }
        }

        internal static string StringValue(RegistryKey k, string name) => k?.GetValue(name)?.ToString() ?? "";

        // the registry ProductName still says Windows 10 on Windows 11 builds
        public static string OsName(string productName, string build)
        {
            // Example: build "22631" with "Windows 10 Pro" gives "Windows 11 Pro". Build "19045",
            // or a build that is not numeric, leaves the name unchanged.
            if (int.TryParse(build, out var b) && b >= 22000 && productName.Contains("Windows 10"))
                return productName.Replace("Windows 10", "Windows 11");
            return string.IsNullOrWhiteSpace(productName) ? "Windows" : productName;
        }

        public static Dictionary<string, string> Hardware()
        {
            var h = new Dictionary<string, string>();
            // Each row overwrites the same keys, so the last row wins. A key is absent when its
            // query fails or returns no rows.
            Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem", o =>
            {
                h["manufacturer"] = Clean(o["Manufacturer"]);
                h["model"] = Clean(o["Model"]);
            });
            Wmi("SELECT SerialNumber FROM Win32_BIOS", o => h["serial"] = Clean(o["SerialNumber"]));
            Wmi("SELECT Version FROM Win32_ComputerSystemProduct", o => h["product"] = Clean(o["Version"]));
            Wmi("SELECT Name FROM Win32_Processor", o => h["cpu"] = Clean(o["Name"]));
            return h;
        }

        public static string FriendlyModel(string manufacturer, string model, string product)
        {
            manufacturer = (manufacturer ?? "").Trim();
            model = (model ?? "").Trim();
            product = (product ?? "").Trim();
            var generic = new[] { "", "None", "To Be Filled By O.E.M.", "System Product Name",
                                  "Default string", "System Version", "INVALID" };
            // The product string is used only when it is meaningful and either the manufacturer
            // starts with LENOVO or the model is a placeholder. Example: manufacturer "Acme",
            // model "System Product Name" and product "X 15" give "Acme X 15".
            var name = !generic.Contains(product, StringComparer.OrdinalIgnoreCase)
                       && (manufacturer.StartsWith("LENOVO", StringComparison.OrdinalIgnoreCase)
                           || generic.Contains(model, StringComparer.OrdinalIgnoreCase))
                       ? product : model;
            if (generic.Contains(name, StringComparer.OrdinalIgnoreCase)) name = "";
            // This avoids repeating the manufacturer when the name already starts with it. An
            // empty manufacturer also passes, since every string starts with "", so the name is
            // returned alone, or "Windows PC" when it is empty too.
            if (name.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase))
                return name.Length > 0 ? name : "Windows PC";
            var joined = (manufacturer + " " + name).Trim();
            return joined.Length > 0 ? joined : "Windows PC";
        }

        static string Clean(object? v) => (v?.ToString() ?? "").Trim();

        public static (ulong total, ulong free) Memory()
        {
            // The Win32 call requires dwLength to be set to the struct size before it runs. The
            // byte counts are then integer-divided by 1048576 to give whole MiB.
            var ms = new Native.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
            if (!Native.GlobalMemoryStatusEx(ref ms)) return (0, 0);
            return (ms.ullTotalPhys / 1048576, ms.ullAvailPhys / 1048576);
        }

        public static (double TotalGb, double FreeGb) SystemDrive()
        {
            try
            {
                // The drive is the root of the system directory, e.g. C:\Windows\System32 becomes
                // C:\. Sizes are divided by 2^30 and rounded to one decimal.
                var d = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\");
                return (Round1(d.TotalSize / 1073741824.0), Round1(d.AvailableFreeSpace / 1073741824.0));
            }
            catch { return (0, 0); }
        }

        public static async Task<int> CpuUsagePercentAsync(TimeSpan window, CancellationToken ct)
        {
            // Kernel time from GetSystemTimes already includes idle time, so busy time is kernel
            // plus user minus idle. Example: idle delta 600, kernel 800 and user 200 give total
            // 1000 and 40 percent. The result is -1 when either call fails or no time has passed.
            if (!Native.GetSystemTimes(out var i1, out var k1, out var u1)) return -1;
            await Task.Delay(window, ct);
            if (!Native.GetSystemTimes(out var i2, out var k2, out var u2)) return -1;
            var idle = (double)(i2 - i1);
            var total = (double)((k2 - k1) + (u2 - u1));
            return total <= 0 ? -1 : (int)Math.Round(100 * (total - idle) / total);
        }

        public static int CpuTemperatureC()
        {
            int best = -1;
            try
            {
                using var s = new ManagementObjectSearcher(@"root\wmi",
                    "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
                foreach (ManagementObject o in s.Get())
                {
                    var raw = Convert.ToDouble(o["CurrentTemperature"]);
                    // The reading is in tenths of a kelvin: 3132 gives 313.2 - 273.15, which
                    // rounds to 40. Values outside 1..119 are ignored, the hottest zone wins, and
                    // -1 means no usable zone.
                    var c = (int)Math.Round(raw / 10.0 - 273.15);
                    if (c > 0 && c < 120) best = Math.Max(best, c);
                }
            }
            catch { }
            return best;
        }

        // BatteryFlag: 128 no battery, 255 unknown
        public static (bool? acOnline, int? batteryPercent, bool hasBattery) Power()
        {
            if (!Native.GetSystemPowerStatus(out var p)) return (null, null, false);
            bool hasBattery = p.BatteryFlag != 128 && p.BatteryFlag != 255;
            // An ACLineStatus other than 0 or 1 (unknown) maps to null. A BatteryLifePercent above
            // 100 is treated as unknown.
            bool? ac = p.ACLineStatus == 1 ? true : p.ACLineStatus == 0 ? false : null;
            int? pct = hasBattery && p.BatteryLifePercent <= 100 ? p.BatteryLifePercent : null;
            return (ac, pct, hasBattery);
        }

        /// <summary>
        /// Milliseconds since the system started, from a 64-bit counter that does not wrap like
        /// TickCount.
        /// </summary>
        public static long UptimeMs => Environment.TickCount64;

        public static string ScreenResolution()
        {
            string res = "";
            // Only the first controller that reports a horizontal resolution is used. The vertical
            // value is inserted as-is.
            Wmi("SELECT CurrentHorizontalResolution, CurrentVerticalResolution FROM Win32_VideoController",
                o => { if (res.Length == 0 && o["CurrentHorizontalResolution"] != null)
                        res = $"{o["CurrentHorizontalResolution"]}x{o["CurrentVerticalResolution"]}"; });
            return res;
        }

        public static List<Dictionary<string, object?>> Monitors()
        {
            var list = new List<Dictionary<string, object?>>();
            try
            {
                using var s = new ManagementObjectSearcher(
                    @"root\wmi", "SELECT Active, ManufacturerName, UserFriendlyName, SerialNumberID FROM WmiMonitorID");
                foreach (ManagementObject o in s.Get())
                    list.Add(new()
                    {
                        ["active"] = o["Active"] is bool a && a,
                        ["maker"] = Edid(o["ManufacturerName"]),
                        ["name"] = Edid(o["UserFriendlyName"]),
                    });
            }
            catch { }
            return list;
        }

        /// <summary>
        /// WmiMonitorID strings arrive as zero-padded ushort arrays of character codes, so reading
        /// stops at the first 0. Any other type gives "".
        /// </summary>
        static string Edid(object? v) =>
            v is ushort[] a
                ? new string(a.TakeWhile(c => c != 0).Select(c => (char)c).ToArray()).Trim()
                : "";

        const int WTSUserName = 5;

        // user name of the active console session, or null when nobody is signed in
        public static string? ConsoleUser()
        {
            var sid = Native.WTSGetActiveConsoleSessionId();
            // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached to the
            // console.
            if (sid == uint.MaxValue) return null;
            var user = Query(WTSUserName);
            return string.IsNullOrEmpty(user) ? null : user;

            // IntPtr.Zero selects the local server. The buffer is freed in finally even if the
            // conversion throws.
            string? Query(int cls)
            {
                if (!Native.WTSQuerySessionInformation(IntPtr.Zero, sid, cls, out var buf, out _)) return null;
                try { return Marshal.PtrToStringUni(buf); }
                finally { Native.WTSFreeMemory(buf); }
            }
        }

        internal static void Wmi(string query, Action<ManagementBaseObject> each)
        {
            try
            {
                using var s = new ManagementObjectSearcher(query);
                // The default namespace root\cimv2 is used. An exception mid-enumeration stops the
                // remaining callbacks, so callers can get partial results.
                foreach (ManagementBaseObject o in s.Get()) each(o);
            }
            catch (Exception ex) { Log.Warn($"WMI '{query}': {ex.Message}"); }
        }

        /// <summary>
        /// Example: 12.345 becomes 123.45, rounds to 123 and gives 12.3. Math.Round rounds halves
        /// to even, so 0.25 gives 0.2.
        /// </summary>
        public static double Round1(double v) => Math.Round(v * 10) / 10.0;
    }

    public static class TimeSettings
    {
        // Windows wants a Windows zone name, not IANA
        public static string? WindowsZone(string iana) =>
            TimeZoneInfo.TryConvertIanaIdToWindowsId(iana.Trim(), out var w) ? w : null;

        // tzutil is part of Windows; clearing the cache makes this process see the new zone
        public static async Task<string> SetTimeZoneAsync(string iana, CancellationToken ct)
        {
            // The IANA id is mapped to a Windows id, e.g. "Europe/Berlin" gives "W. Europe
            // Standard Time". An unmapped id returns an error string without starting tzutil.
            var win = WindowsZone(iana);
            if (win == null) return "error: unknown time zone " + iana;
            // The zone name is quoted because Windows zone names contain spaces.
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "tzutil.exe"), "/s \"" + win + "\"")
                { UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            await p.WaitForExitAsync(ct);
            if (p.ExitCode != 0) return $"error: tzutil exit {p.ExitCode}";
            TimeZoneInfo.ClearCachedData();
            return $"time zone {iana} ({win})";
        }

        /// <summary>SID of the signed-in user, for HKU\{sid}\Control Panel\International.</summary>
        public static string? ConsoleUserSid()
        {
            var user = SystemInfo.ConsoleUser();
            if (user == null) return null;
            // The machine-qualified account is tried first for local users, then the bare name,
            // which the system resolves itself. The result is null when both lookups fail.
            try { return new NTAccount(Environment.MachineName, user).Translate(typeof(SecurityIdentifier)).Value; }
            catch { try { return new NTAccount(user).Translate(typeof(SecurityIdentifier)).Value; } catch { return null; } }
        }

        /// <summary>"12" or "24" from the user's sShortTime (contains "H" only in 24-hour), or null.</summary>
        public static string? ReadTimeFormat()
        {
            var sid = ConsoleUserSid();
            if (sid == null) return null;
            // The HKU subkey exists only while the user's hive is loaded. A missing key or a
            // non-string value yields null.
            using var k = Registry.Users.OpenSubKey(sid + @"\Control Panel\International");
            return k?.GetValue("sShortTime") is string t ? FormatOf(t) : null;
        }

        /// <summary>
        /// The match is case-sensitive: "HH:mm" gives "24", while "h:mm tt" gives "12".
        /// </summary>
        public static string FormatOf(string shortTime) => shortTime.Contains('H') ? "24" : "12";

        public static string SetTimeFormat(string format)
        {
            if (format != "12" && format != "24") return "error: use 12 or 24";
            var sid = ConsoleUserSid();
            if (sid == null) return "error: no user signed in";
            using var k = Registry.Users.OpenSubKey(sid + @"\Control Panel\International", writable: true);
            if (k == null) return "error: user settings not loaded";
            // All three values are written so the short format, long format and iTime flag agree.
            k.SetValue("sShortTime", format == "24" ? "HH:mm" : "h:mm tt");
            k.SetValue("sTimeFormat", format == "24" ? "HH:mm:ss" : "h:mm:ss tt");
            k.SetValue("iTime", format == "24" ? "1" : "0");
            return "time format " + format + " h (shown after the next sign-in or clock refresh)";
        }
    }
}
