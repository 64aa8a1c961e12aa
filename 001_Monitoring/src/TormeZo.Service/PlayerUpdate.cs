using TormeZo.Core;
using TormeZo.Core.Apps;
using TormeZo.Core.Player;

namespace TormeZo.Service;

/// <summary>Installs the player's update (net.dratano.windows) off the release store, as
/// SelfUpdate does for the agent. The installer runs in the signed-in user's session.</summary>
public static class PlayerUpdate
{
    private const string Package = "net.dratano.windows";

    // Only one check may work at a time: two checks at once would race to two installers.
    private static readonly SemaphoreSlim OneCheck = new(1, 1);

    // One try per version every six hours, so a release that keeps failing is not installed on
    // every check. Kept here, not in AgentState: a service restart may retry sooner, which is harmless.
    private static int? _lastTried;
    private static DateTime _lastTriedUtc;

    /// <summary>The player's own version code (its status file); null when it is not installed.</summary>
    private static int? Installed() => PlayerStatusFileReader.Current()?.VersionCode;

    /// <summary>The latest version code announced by the server changed. If it is newer than the
    /// installed player, wait a random few seconds so the offer does not hit every machine in the
    /// same second. Then check.</summary>
    public static async Task OnLatestChangedAsync(Agent agent, int? latest, CancellationToken ct)
    {
        if (latest is not int l || Installed() is not int installed || l <= installed) return;

        var wait = TimeSpan.FromSeconds(Random.Shared.Next(5, 60));
        Log.Info($"player {latest} announced - checking in {wait.TotalSeconds:0} s");
        await Task.Delay(wait, ct);
        await CheckAsync(agent, ct);
    }

    /// <summary>Runs one player update check. Returns false when it ended in an error.</summary>
    public static async Task<bool> CheckAsync(Agent agent, CancellationToken ct)
    {
        if (!await OneCheck.WaitAsync(0, ct)) return true;
        try { return await CheckCoreAsync(agent, ct); }
        finally { OneCheck.Release(); }
    }

    private static async Task<bool> CheckCoreAsync(Agent agent, CancellationToken ct)
    {
        var (latest, allowed) = await AppStore.LatestAsync(agent.Db, Package, ct);
        if (!allowed || latest is null || Installed() is not int installed || latest.Value <= installed) return true;

        if (_lastTried == latest && DateTime.UtcNow - _lastTriedUtc < TimeSpan.FromHours(6)) return true;
        _lastTried = latest;
        _lastTriedUtc = DateTime.UtcNow;

        var rel = await AppStore.VersionAsync(agent.Db, Package, latest.Value, ct);
        if (rel is null)
        {
            await Report(agent, installed, latest.Value, "error: release record missing or not allowed", ct);
            return false;
        }

        string result;
        try
        {
            result = await agent.Installer.InstallAsync(rel, ct, step => Report(agent, installed, latest.Value, step, ct));
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            result = "error: " + e.Message;
        }
        await Report(agent, installed, latest.Value, result, ct);
        agent.RequestAppList();
        return !result.StartsWith("error");
    }

    private static Task<bool> Report(Agent agent, int from, int to, string status, CancellationToken ct)
    {
        Log.Info($"player update {from} → {to}: {status}");
        return agent.Db.PutAsync($"{agent.Dev}/player_update", new Dictionary<string, object?>
        {
            ["from"] = from,
            ["to"] = to,
            ["status"] = status,
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        }, ct);
    }
}
