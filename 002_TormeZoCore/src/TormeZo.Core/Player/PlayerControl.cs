using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeZo.Core.Player;

/// <summary>
/// The request/answer files shared with the player. The tray writes an {id, action} request to control.json. The player answers in
/// control-ack.json under the same id, so the tray can say what happened.
/// </summary>
public static class PlayerControl
{
    public sealed record Ack(string Id, bool Ok, string Message);

    public static string Dir => Path.Combine(Paths.Root, "player");
    public static string ControlFile => Path.Combine(Dir, "control.json");
    public static string AckFile => Path.Combine(Dir, "control-ack.json");

    /// Files a request in the player's control directory. Returns the id it was given.
    public static string Write(string action, string? dir = null, IReadOnlyDictionary<string, string?>? extra = null)
    {
        dir ??= Dir;
        Directory.CreateDirectory(dir);
        // Millisecond time first, part of a guid after it, so two requests raised in the same millisecond don't collide.
        var id = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid():N}".Substring(0, 24);
        var request = new JsonObject { ["id"] = id, ["action"] = action, ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        // Extra entries go in last, so a key named id, action or at replaces the built-in value.
        if (extra != null) foreach (var kv in extra) request[kv.Key] = kv.Value;
        // The request is written to a temp file and then moved over control.json, so the player
        // never reads a half-written request.
        var tmp = Path.Combine(dir, "control.json") + ".tmp";
        File.WriteAllText(tmp, request.ToJsonString());
        File.Move(tmp, Path.Combine(dir, "control.json"), true);
        return id;
    }

    /// The player's answer to a request, or null if it has not answered yet (or what it wrote is not for this request).
    public static Ack? ReadAck(string id, string? dir = null)
    {
        try
        {
            var f = Path.Combine(dir ?? Dir, "control-ack.json");
            if (!File.Exists(f)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            var r = doc.RootElement;
            // An ack left over from an earlier request counts as no answer, so polling goes on.
            if (r.GetProperty("id").GetString() != id) return null;
            return new Ack(id, r.GetProperty("ok").GetBoolean(),
                r.TryGetProperty("message", out var m) ? (m.GetString() ?? "") : "");
        }
        catch { return null; }
    }

    /// Files a request and waits for the player to answer it. Null if it does not answer within the timeout; the caller decides what
    /// that means.
    public static async Task<Ack?> RequestAsync(string action, TimeSpan timeout, CancellationToken ct,
        string? dir = null, IReadOnlyDictionary<string, string?>? extra = null)
    {
        var id = Write(action, dir, extra);
        var until = DateTime.UtcNow + timeout;
        // A zero or negative timeout still files the request but returns null without reading.
        while (DateTime.UtcNow < until)
        {
            // This waits before the first read, so the answer is checked at most every 500 ms.
            // Cancellation throws instead of returning null.
            await Task.Delay(500, ct);
            var a = ReadAck(id, dir);
            if (a != null) return a;
        }
        return null;
    }

    public sealed record Account(string? License, string DeviceName, string CustomerName, string BusinessName, string FirstName, string LastName);

    /// What account.json says, or null if the file isn't there yet or can't be read. Unknown fields are ignored; missing or non-string
    /// fields come back empty, and an empty license comes back as null.
    public static Account? ReadAccount(string? file = null)
    {
        try
        {
            file ??= Path.Combine(Dir, "account.json");
            if (!File.Exists(file)) return null;
            // The file is opened with every share flag so the player can rewrite or delete it
            // while it is being read.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var doc = JsonDocument.Parse(fs);
            var r = doc.RootElement;
            // Values are trimmed, so a whitespace-only license also becomes null.
            string S(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
            var license = S("license");
            return new Account(license.Length > 0 ? license : null, S("deviceName"), S("customerName"),
                S("businessName"), S("firstName"), S("lastName"));
        }
        catch { return null; }
    }

    /// The license the player's status file says it is running under (page.license), or null if there is none or the file can't be read.
    public static string? CurrentLicense(string? statusFile = null)
    {
        try
        {
            // A missing or unparsable status file throws here and comes back as null.
            using var fs = new FileStream(statusFile ?? Paths.PlayerStatus, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var doc = JsonDocument.Parse(fs);
            return doc.RootElement.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.Object
                && p.TryGetProperty("license", out var l) && l.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(l.GetString()) ? l.GetString() : null;
        }
        catch { return null; }
    }
}
