/*
 * Holds the agent's block, kiosk, self-update and reboot fields, stored as JSON at the state path;
 * Load falls back to defaults on any failure, and Save only logs errors.
 */
using TormeZo.Core;

namespace TormeZo.Service;

/// <summary>Agent state.</summary>
public sealed class AgentState
{
    public bool Blocked { get; set; }
    public bool Kiosk { get; set; }
    public string BlockText { get; set; } = "This device is blocked.";
    public int? LastSelfUpdateTried { get; set; }
    public DateTime? LastSelfUpdateTriedUtc { get; set; }
    public int SelfUpdateQuickRetries { get; set; }
    public DateTime? RebootPendingSinceUtc { get; set; }
    public DateTime? UpgradeRequestedUtc { get; set; }

    public static AgentState Load()
    {
        try
        {
            // A missing file, a null deserialization result, or any read or parse exception all
            // yield a fresh default instance.
            return File.Exists(Paths.State) ? Json.Deserialize<AgentState>(File.ReadAllText(Paths.State)) ?? new() : new();
        }
        catch { return new(); }
    }

    public void Save()
    {
        try { File.WriteAllText(Paths.State, Json.Serialize(this)); }
        catch (Exception e) { Log.Warn($"state not saved: {e.Message}"); }
    }
}
