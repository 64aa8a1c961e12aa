using System.Diagnostics;
using TormeZo.Core;
using TormeZo.Core.Apps;

namespace TormeZo.Service;

/// <summary>Pulls the monitoring app's own update off the release store and
/// starts its installer in silent-update mode.</summary>
public static class SelfUpdate
{
    // Only one check may work at a time: two checks at once would race to
    // two installers.
    private static readonly SemaphoreSlim OneCheck = new(1, 1);

    /// <summary>Reports how an earlier self-update ended. If the installer left
    /// this version behind, it reports an error and arms a quick retry.
    /// Otherwise it marks the update done.</summary>
    public static async Task MarkDoneAsync(Agent agent, CancellationToken ct)
    {
        try
        {
            var cur = await agent.Db.GetAsync($"{agent.Dev}/self_update", ct) as System.Text.Json.Nodes.JsonObject;
            if (cur is null) return;
            var status = cur["status"]?.ToString() ?? "";
            var to = int.TryParse(cur["to"]?.ToString(), out var v) ? v : 0;
            if (status == "installing" && to > AgentInfo.VersionCode)
            {
                // The installer ran and left this version behind. The offer
                // re-arms only after the 6 h cooldown, so give this same
                // release a quick retry a minute from now, up to three times.
                var quick = agent.State.SelfUpdateQuickRetries < 3;
                if (quick)
                {
                    agent.State.SelfUpdateQuickRetries++;
                    agent.State.LastSelfUpdateTriedUtc = DateTime.UtcNow - TimeSpan.FromHours(6)
                                                                         + TimeSpan.FromMinutes(1);
                    agent.State.Save();
                }
                await agent.Db.PatchAsync($"{agent.Dev}/self_update", new Dictionary<string, object?>
                {
                    ["status"] = "error: still " + AgentInfo.Version
                               + " after the installer - " + (quick
                                   ? $"retry {agent.State.SelfUpdateQuickRetries}/3 in a few minutes"
                                   : "next try in 6 h"),
                    ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                }, ct);
                Log.Warn($"self-update to {to}: the installer left {AgentInfo.Version} (quick retry: {quick})");
                return;
            }
            if (status == "done" || to == 0 || to > AgentInfo.VersionCode) return;
            agent.State.SelfUpdateQuickRetries = 0;   // the retry chain is over
            agent.State.Save();
            await agent.Db.PatchAsync($"{agent.Dev}/self_update", new Dictionary<string, object?>
            {
                ["status"] = "done",
                ["version"] = AgentInfo.Version,
                ["done_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            }, ct);
            Log.Info("self-update to " + AgentInfo.Version + " done");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Warn("self-update done mark: " + e.Message);
        }
    }

    /// <summary>The latest version code announced by the server changed. If it
    /// is newer than this version, wait a random few seconds so the offer does
    /// not hit every machine in the same second. Then check.</summary>
    public static async Task OnLatestChangedAsync(Agent agent, int? latest, CancellationToken ct)
    {
        if (latest is not int l || l <= AgentInfo.VersionCode) return;

        var wait = TimeSpan.FromSeconds(Random.Shared.Next(5, 60));
        Log.Info($"Set as Latest {latest} seen - checking in {wait.TotalSeconds:0} s");
        await Task.Delay(wait, ct);
        await CheckAsync(agent, ct);
    }

    /// <summary>Runs one self-update check. Only one check runs at a time: the
    /// installer replaces the files the checks were started from, and two
    /// checks would race to two installers. Returns false when the check
    /// ended in an error report.</summary>
    public static async Task<bool> CheckAsync(Agent agent, CancellationToken ct)
    {
        if (!await OneCheck.WaitAsync(0, ct)) return true;
        try { return await CheckCoreAsync(agent, ct); }
        finally { OneCheck.Release(); }
    }

    private static async Task<bool> CheckCoreAsync(Agent agent, CancellationToken ct)
    {
        // The store: what does it want on this machine?
        var (latest, allowed) = await AppStore.LatestAsync(agent.Db, "net.dratano.windows.monitoring", ct);
        if (!allowed || latest is null || latest.Value <= AgentInfo.VersionCode) return true;

        // One offer per version every six hours. Without this, a release that
        // keeps failing would be tried again on every check.
        if (agent.State.LastSelfUpdateTried == latest
            && agent.State.LastSelfUpdateTriedUtc is { } t
            && DateTime.UtcNow - t < TimeSpan.FromHours(6)) return true;
        if (agent.State.LastSelfUpdateTried != latest) agent.State.SelfUpdateQuickRetries = 0;   // a new release gets its own quick retries
        agent.State.LastSelfUpdateTried = latest;
        agent.State.LastSelfUpdateTriedUtc = DateTime.UtcNow;
        agent.State.Save();

        var rel = await AppStore.VersionAsync(agent.Db, "net.dratano.windows.monitoring", latest.Value, ct);
        if (rel is null)
        {
            await Report(agent, latest.Value, "error: release record missing or not allowed", ct);
            return false;
        }

        try
        {
            var file = await agent.Installer.DownloadAsync(rel, ct);

            // The installer runs only when its signature proves it is ours.
            if (!Authenticode.IsOurs(file, out var why))
            {
                File.Delete(file);
                await Report(agent, latest.Value, $"error: installer refused ({why})", ct);
                return false;
            }
            await Report(agent, latest.Value, "installing", ct);
            Log.Info($"self-update {AgentInfo.Version} → {rel.VersionName}: starting the installer");
            Process.Start(new ProcessStartInfo(file, "/S /UPDATE") { UseShellExecute = false, CreateNoWindow = true });
            return true;
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            await Report(agent, latest.Value, "error: " + e.Message, ct);
            return false;
        }
    }

    private static Task<bool> Report(Agent agent, int to, string status, CancellationToken ct)
    {
        Log.Info($"self-update to {to}: {status}");
        return agent.Db.PutAsync($"{agent.Dev}/self_update", new Dictionary<string, object?>
        {
            ["from"] = AgentInfo.VersionCode,
            ["to"] = to,
            ["status"] = status,
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        }, ct);
    }
}
