using Microsoft.Win32;

namespace TormeZo.Core.Sys;

/// <summary>Kiosk mode: no sleep / hibernate / monitor turn-off, no screensaver,
/// and Windows notification toasts off for the signed-in console user. The
/// `off` path turns the screensaver (with the user's own timeout) and toasts back on.</summary>
public static class Kiosk
{
    /// <summary>`powercfg /change` sets to 0 = never:
    /// standby-timeout-ac/dc, hibernate-timeout-ac/dc, monitor-timeout-ac/dc.</summary>
    public static async Task<bool> KeepAwakeAsync(CancellationToken ct)
    {
        var ok = true;
        foreach (var setting in new[]
                 {
                     "standby-timeout-ac", "standby-timeout-dc",
                     "hibernate-timeout-ac", "hibernate-timeout-dc",
                     "monitor-timeout-ac", "monitor-timeout-dc"
                 })
            ok &= await PowerCfgAsync(ct, "/change", setting, "0");
        return ok;
    }

    public static string Apply(bool on)
    {
        var sid = TimeSettings.ConsoleUserSid();
        if (sid == null)
            return on ? "failed: no user signed in (applied at the next sign-in)" : "off";
        try
        {
            using (var d = Registry.Users.OpenSubKey(sid + @"\Control Panel\Desktop", true))
            {
                if (d == null) return "failed: user settings not loaded";
                d.SetValue("ScreenSaveActive", on ? "0" : "1");
                if (on)
                {
                    // Kept aside so that `off` can put the user's own timeout back.
                    if (d.GetValue("ScreenSaveTimeOut") is string t && t != "0") d.SetValue("TormeZoScreenSaveTimeOut", t);
                    d.SetValue("ScreenSaveTimeOut", "0");
                }
                else if (d.GetValue("TormeZoScreenSaveTimeOut") is string t) d.SetValue("ScreenSaveTimeOut", t);
            }
            using (var k = Registry.Users.CreateSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\PushNotifications"))
                k.SetValue("ToastEnabled", on ? 0 : 1, RegistryValueKind.DWord);
            using (var k = Registry.Users.CreateSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Notifications\Settings"))
                k.SetValue("NOC_GLOBAL_SETTING_TOASTS_ENABLED", on ? 0 : 1, RegistryValueKind.DWord);
            return on ? "on" : "off";
        }
        catch (Exception ex) { return "failed: " + ex.Message; }
    }

    private static async Task<bool> PowerCfgAsync(CancellationToken ct, params string[] args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "powercfg.exe"))
            { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = System.Diagnostics.Process.Start(psi)!;
            await p.WaitForExitAsync(ct);
            return p.ExitCode == 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Log.Warn("powercfg: " + ex.Message); return false; }
    }
}
