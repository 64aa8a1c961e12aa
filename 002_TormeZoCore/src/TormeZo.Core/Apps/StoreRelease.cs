using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TormeZo.Core.Rtdb;

namespace TormeZo.Core.Apps;

/// <summary>`<code>mdm/app_store/{pkg}/versions/{code}</code>` — the binary to install.</summary>
public sealed record StoreRelease(
    string Package,
    int VersionCode,
    string VersionName,
    string Url,
    /// <summary>
    /// SHA-256 over the binary, as the lower-cased 64-digit hex string (null = the
    /// document carries none). See <see cref="AppInstaller.DownloadAsync"/>.
    /// </summary>
    string? Sha256,
    long? Size);

/// <summary>The store description of the newest (or a specific) release per package.</summary>
public static partial class AppStore
{
    /// <summary>
    /// Null when the version node is absent or its URL fails the bucket check.
    /// </summary>
    public static async Task<StoreRelease?> VersionAsync(IRtdb db, string package, int code, CancellationToken ct)
    {
        var node = await db.GetAsync(
            $"mdm/app_store/{AgentInfo.StoreKey(package)}/versions/{code}", ct);
        return Parse(package, code, node);
    }

    /// <summary>
    /// The newest published version and whether we may install it ourselves.
    /// </summary>
    public static async Task<(int? Code, bool AutoUpdate)> LatestAsync(
        IRtdb db, string package, CancellationToken ct)
    {
        var store = $"mdm/app_store/{AgentInfo.StoreKey(package)}";
        // A missing or non-integer latestVersionCode yields a null code, not an error.
        var code = await db.GetAsync($"{store}/latestVersionCode", ct);
        var auto = await db.GetAsync($"{store}/self_update_enabled", ct);
        // Only the literal "false" switches the self-update off — any mistake in the
        // field must not lock anyone out of the update.
        return (
            (code as JsonValue)?.ToString() is { } c && int.TryParse(c, out var n) ? n : null,
            (auto as JsonValue)?.ToString() is not { } a || !string.Equals(a, "false", StringComparison.OrdinalIgnoreCase));
    }

    internal static StoreRelease? Parse(string package, int code, JsonNode? node)
    {
        // A missing path, a scalar or an array yields no release.
        if (node is not JsonObject o) return null;
        var url = o["downloadUrl"]?.ToString();
        // Download address belongs to our bucket only. Empty or
        // foreign one → the release is unusable for us: we do not
        // download it and we do not install it.
        if (string.IsNullOrWhiteSpace(url) || !AllowedUrl().IsMatch(url)) return null;
        var sha = o["sha256"]?.ToString();
        // A malformed hash is dropped rather than rejecting the release, so the release counts as
        // carrying none. It is lower-cased so the compare against a lower-case hex digest matches.
        if (sha is not null && !Sha256Hex().IsMatch(sha)) sha = null;
        // Package and code come from the caller, never from the document. A missing versionName
        // falls back to the code's digits, e.g. "42", and a non-numeric size becomes null.
        return new StoreRelease(package, code,
            o["versionName"]?.ToString() ?? code.ToString(),
            url,
            sha?.ToLowerInvariant(),
            o["size"] is JsonValue sv && long.TryParse(sv.ToString(), out var size) ? size : null);
    }

    /// <summary>
    /// The exact host and path prefix of the bucket (Wasabi) — an *exact* match, not a
    /// prefix on `https://s3.`, and no `..` anywhere in the path.
    /// </summary>
    [GeneratedRegex(@"^https://s3\.eu-central-2\.wasabisys\.com/android/apk/(?!.*\.\.)[A-Za-z0-9._%-]+(/[A-Za-z0-9._%-]+)*$")]
    private static partial Regex AllowedUrl();

    /// <summary><see cref="StoreRelease.Sha256"/> as the backend writes it: 64 hex digits.</summary>
    [GeneratedRegex(@"^[0-9a-fA-F]{64}$")]
    private static partial Regex Sha256Hex();

    /// <summary>For the updater: fit for installation at all (not for overwriting a known hash).</summary>
    public static bool IsAllowedUrl(string url) => AllowedUrl().IsMatch(url);
}
