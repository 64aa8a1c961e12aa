/*
 * Gathers the machine's security settings into one dictionary. Defender and registered antivirus
 * products come through WMI, firewall, RDP and auto-logon flags come from the registry, and
 * system-drive BitLocker and Windows activation are also read. Each probe has its own try block,
 * so one failure leaves a key null or missing without stopping the rest. When installed
 * application names are passed, those matching the remote-access list are added.
 */
using System.Management;
using Microsoft.Win32;

namespace TormeZo.Core.Sys;

/// <summary>Read-only compliance/security state of this machine.</summary>
public static class SecurityStatus
{
    /// <summary>installedAppNames: already-collected app display names, scanned for remote-access tools; console user from SystemInfo.ConsoleUser().</summary>
    public static Dictionary<string, object?> Collect(IEnumerable<string>? installedAppNames = null)
    {
        var r = new Dictionary<string, object?>();
        try
        {
            using var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                "SELECT AntivirusEnabled, RealTimeProtectionEnabled, AntivirusSignatureLastUpdated, AMRunningMode FROM MSFT_MpComputerStatus");
            // If several status objects come back, the last one's values stay.
            foreach (ManagementObject o in s.Get())
            {
                r["defender_enabled"] = o["AntivirusEnabled"] as bool?;
                r["defender_realtime"] = o["RealTimeProtectionEnabled"] as bool?;
                r["defender_mode"] = o["AMRunningMode"]?.ToString();
                if (o["AntivirusSignatureLastUpdated"] is string d) r["defender_signatures"] = ManagementDateTimeConverter.ToDateTime(d).ToString("yyyy-MM-dd");
            }
        }
        catch { r["defender_enabled"] = null; }

        var av = new List<string>();
        try
        {
            using var s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct");
            foreach (ManagementObject o in s.Get())
            {
                var state = Convert.ToInt32(o["productState"] ?? 0);
                // Bits 12–15 of productState decide the suffix: 0x1000 gives (0x1000>>12)&0xF = 1
                // and no suffix. Any other value in those bits, or a missing productState read as
                // 0, appends " (off)".
                av.Add($"{o["displayName"]}{((state >> 12 & 0xF) == 1 ? "" : " (off)")}");
            }
        }
        catch { }
        r["antivirus"] = av;

        // HKLM\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{DomainProfile|StandardProfile|PublicProfile}\EnableFirewall (DWORD 1/0)
        var fw = new Dictionary<string, object?>();
        // Only an integer EnableFirewall sets a profile, true when it equals 1; a missing key or
        // another value type leaves that profile out of the map.
        foreach (var (key, profile) in new[] { ("domain", "DomainProfile"), ("private", "StandardProfile"), ("public", "PublicProfile") })
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile);
                if (k?.GetValue("EnableFirewall") is int v) fw[key] = v == 1;
            }
            catch { }
        }
        r["firewall"] = fw;

        try
        {
            using var s = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
                "SELECT DriveLetter, ProtectionStatus FROM Win32_EncryptableVolume");
            // The system directory's root, for example "C:\" trimmed to "C:", selects the volume.
            // No match leaves bitlocker absent, while a query failure sets it null.
            foreach (ManagementObject o in s.Get())
                if (string.Equals(o["DriveLetter"]?.ToString(), Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    r["bitlocker"] = Convert.ToInt32(o["ProtectionStatus"] ?? 0) == 1;
        }
        catch { r["bitlocker"] = null; }

        try
        {
            using var s = new ManagementObjectSearcher("SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL AND Name LIKE 'Windows%'");
            // Only the first matching product is read, and LicenseStatus 1 counts as activated.
            foreach (ManagementObject o in s.Get())
            {
                r["activated"] = Convert.ToInt32(o["LicenseStatus"] ?? 0) == 1;
                break;
            }
        }
        catch { }

        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
            // RDP counts as enabled only when fDenyTSConnections is an integer 0; a missing key or
            // value gives false.
            r["rdp_enabled"] = k?.GetValue("fDenyTSConnections") is int v && v == 0;
        }
        catch { }

        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
            r["auto_logon"] = k?.GetValue("AutoAdminLogon") as string == "1";
            // The default user name is reported only when AutoAdminLogon is the string "1".
            r["auto_logon_user"] = (r["auto_logon"] is true) ? k?.GetValue("DefaultUserName") as string : null;
        }
        catch { }

        // Matching is a lower-cased substring test, so any name containing "vnc" counts; Distinct
        // drops only exact duplicate names.
        if (installedAppNames != null)
            r["remote_tools"] = installedAppNames.Where(IsRemoteTool).Distinct().ToList();

        // These calls sit outside any try block, unlike the probes above.
        r["reboot_pending"] = WindowsUpdate.RebootPending();
        r["console_user"] = SystemInfo.ConsoleUser();
        r["updated_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return r;
    }

    private static readonly string[] RemoteTools =
        { "anydesk", "teamviewer", "rustdesk", "ultraviewer", "chrome remote desktop", "vnc", "splashtop", "supremo", "remotepc", "screenconnect", "logmein" };
    public static bool IsRemoteTool(string name)
    {
        var n = name.ToLowerInvariant();
        return RemoteTools.Any(n.Contains);
    }
}
