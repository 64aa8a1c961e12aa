using TormeZo.Core.Commands;
using TormeZo.Core.Player;

namespace TormeZo.Service;

/// <summary>provision_license:&lt;key&gt; — hands a license key to the player through its control
/// files; the player checks the key and answers. The key is never logged (Agent redacts it).</summary>
public static class LicenseHandlers
{
    public static void Register(CommandDispatcher d, Agent a) =>
        // Above the 60 s the player gets to answer.
        d.Register("provision_license", (c, ct) => ProvisionAsync(a, c.Arg(0).Trim(), ct), TimeSpan.FromSeconds(75));

    private static async Task<string> ProvisionAsync(Agent a, string key, CancellationToken ct)
    {
        if (key.Length == 0) return "error: license key missing";
        if (string.Equals(PlayerControl.CurrentLicense(), key, StringComparison.Ordinal))
            return "the player already runs under this license";

        var ack = await PlayerControl.RequestAsync("provision_license", TimeSpan.FromSeconds(60), ct,
            extra: new Dictionary<string, string?> { ["license"] = key });
        if (ack is null) return "error: the player did not answer";
        if (!ack.Ok) return "error: " + ack.Message;
        // The dashboard shows the new account names at once.
        _ = a.Reporter.PushDeviceDataAsync(a.StoppingToken);
        return ack.Message;
    }
}
