namespace TormeZo.Core;

/// <summary>The agent's folders and files under %ProgramData%\DRATANO.</summary>
public static class Paths
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DRATANO");

    // Callers write into these directly, so they exist once read.
    public static string Monitoring => Ensure(Path.Combine(Root, "monitoring"));
    public static string Downloads => Ensure(Path.Combine(Root, "downloads"));

    public static string State => Path.Combine(Monitoring, "state.json");
    public static string DeviceFile => Path.Combine(Monitoring, "device.json");

    /// <summary>The player's status file — the same file as <see cref="Player.PlayerStatusFileReader"/>.</summary>
    public static string PlayerStatus => Path.Combine(Root, "player", "status.json");
    public static string PlayerLogs => Path.Combine(Root, "player", "logs");

    /// <summary>Folder of the running executable (TormeZoHelper.exe lives beside it).</summary>
    public static string InstallDir => AppContext.BaseDirectory;

    public static string Ensure(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
