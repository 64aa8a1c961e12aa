namespace TormeZo.Core.Sys;

/// <summary>Pure resolution of a `file` command's requested path — confined to
/// the Public folder or the agent's own files folder.</summary>
public static class FileDestination
{
    public static string PublicDir(string? systemRoot = null) =>
        Path.Combine(systemRoot ?? Path.GetPathRoot(Environment.SystemDirectory)!, "Users", "Public");

    public static string DefaultDir(string? systemRoot = null) => Path.Combine(PublicDir(systemRoot), "Downloads");

    public static string FilesDir => Path.Combine(Paths.Root, "files");

    /// <summary>Null = refused (outside the Public folder, or nothing usable);
    /// otherwise the full target path. Absent/`/…/` requests put the file (named
    /// `urlName`) in the host's stock Public\Downloads; '/name' resolves there;
    /// a relative path is resolved inside Public\Downloads; an absolute one must
    /// already be under Public. The agent's own files folder is always allowed.</summary>
    public static string? Resolve(string? requested, string urlName, string? systemRoot = null, string? filesDir = null)
    {
        filesDir ??= FilesDir;
        var publicDir = PublicDir(systemRoot);
        requested = (requested ?? "").Trim();
        if (requested.Length == 0) requested = urlName;
        if (requested.Length == 0) return null;
        string full;
        bool Under(string root) => full.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\",
            StringComparison.OrdinalIgnoreCase);
        if (requested.StartsWith('/'))
        {
            var name = requested.EndsWith('/') ? urlName : requested[(requested.LastIndexOf('/') + 1)..];
            if (string.IsNullOrWhiteSpace(name)) return null;
            full = Path.Combine(DefaultDir(systemRoot), name);
        }
        else if (Path.IsPathRooted(requested))
            full = requested.EndsWith('\\') || requested.EndsWith('/') ? Path.Combine(requested, urlName) : requested;
        else
            full = Path.Combine(DefaultDir(systemRoot), requested);
        if (string.IsNullOrWhiteSpace(Path.GetFileName(full))) return null;
        full = Path.GetFullPath(full);
        return Under(filesDir) || Under(publicDir) ? full : null;
    }
}
