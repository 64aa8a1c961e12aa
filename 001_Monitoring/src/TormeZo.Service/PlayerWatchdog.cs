using TormeZo.Core;
using TormeZo.Core.Apps;
using TormeZo.Core.Player;
using TormeZo.Core.Session;

namespace TormeZo.Service;

/// <summary>Keeps the player up: a signage PC without it shows the desktop.</summary>
public static class PlayerWatchdog
{
    /// <summary>Starts the player as the signed-in user when it is installed, not running and not
    /// being installed right now (its installer replaces the files). False when the start failed.</summary>
    public static Task<bool> TickAsync(Agent agent, CancellationToken ct)
    {
        // Cheap checks first: this runs every 20 s.
        if (!SessionLauncher.HasUserSession() || AppInstaller.Installing != null || PlayerProbe.IsRunning())
            return Task.FromResult(true);
        var exe = PlayerProbe.FindExe(InstalledApps.All());
        if (exe is null) return Task.FromResult(true);
        try
        {
            var pid = SessionLauncher.Start(exe, "", Path.GetDirectoryName(exe), false);
            Log.Info($"player was not running - started {exe} (pid {pid})");
            return Task.FromResult(true);
        }
        catch (Exception e)
        {
            Log.Warn($"player start failed ({exe}): {e.Message}");
            return Task.FromResult(false);
        }
    }
}
