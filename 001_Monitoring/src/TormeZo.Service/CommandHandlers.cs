using System.Diagnostics;
using TormeZo.Core;
using TormeZo.Core.Apps;
using TormeZo.Core.Commands;
using TormeZo.Core.Ipc;
using TormeZo.Core.Sys;

namespace TormeZo.Service;

/// <summary>The base command set: reboot, block/unblock and the helper's input commands.
/// Register (CommandHandlers.Maintenance.cs) and LicenseHandlers add the rest to the same dispatcher.</summary>
public static partial class CommandHandlers
{
    public static CommandDispatcher Build(Agent a)
    {
        var d = new CommandDispatcher();
        // Finalizing a staged Windows upgrade may take up to 20 min before the restart.
        d.Register("reboot", (c, ct) => RebootAsync(a, ct), TimeSpan.FromMinutes(25));
        d.Register("block", async (c, ct) =>
        {
            // The text may hold colons of its own; no text keeps the current one.
            var text = string.Join(':', c.Args).Trim();
            a.State.Blocked = true;
            if (text.Length > 0) a.State.BlockText = text;
            a.State.Save();
            // Saved first: without a helper now, HelperTickAsync puts the screen up later.
            return Answer(await a.Helper.RequestAsync("block_on", new() { ["text"] = a.State.BlockText }, ct: ct));
        });
        d.Register("unblock", async (c, ct) =>
        {
            a.State.Blocked = false;
            a.State.Save();
            return Answer(await a.Helper.RequestAsync("block_off", null, ct: ct));
        });
        // "press_" covers every press_<key> command.
        d.Register("press_", async (c, ct) =>
            Answer(await a.Helper.RequestAsync("press", new() { ["key"] = c.Name["press_".Length..] }, ct: ct)));
        d.Register("input_text", async (c, ct) =>
            Answer(await a.Helper.RequestAsync("input_text", new() { ["text"] = c.Arg(0) }, ct: ct)));
        return d;
    }

    private static string Answer(HelperProtocol.Response r) => r.Ok ? r.Text ?? "" : "error: " + r.Error;

    /// <summary>Refused while an install runs (a restart would cut it off). A start failure of
    /// shutdown.exe throws and reaches the dashboard as error: … through the dispatcher.</summary>
    private static async Task<string> RebootAsync(Agent a, CancellationToken ct)
    {
        if (a.WuInstalling)
            return "error: Windows updates are being installed - reboot refused until they finish";
        if (AppInstaller.Installing is { } package)
            return $"error: {package} is being installed - reboot refused until it finishes";

        var note = "";
        if (WindowsUpdate.UpgradeStaged())
        {
            // A staged feature upgrade is committed by its finalize step, not by the restart alone.
            // No new Windows Update install may start meanwhile.
            Volatile.Write(ref a.UpgradeFinalizing, 1);
            var result = await Task.Run(() => WindowsUpdate.FinalizeUpgrade(TimeSpan.FromMinutes(20)), ct);
            Log.Info("Windows upgrade finalize: " + result);
            note = "Windows upgrade: " + result + " - ";
        }
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 5")
            { UseShellExecute = false, CreateNoWindow = true });
        }
        catch
        {
            Volatile.Write(ref a.UpgradeFinalizing, 0);   // no restart is coming: installs may start again
            throw;
        }
        Log.Info("reboot in 5 s");
        return note + "rebooting in 5 s";
    }
}
