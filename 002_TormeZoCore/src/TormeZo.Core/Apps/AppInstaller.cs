using System.Diagnostics;
using TormeZo.Core.Session;

namespace TormeZo.Core.Apps;

/// <summary>
/// Downloads and installs a release from the store.
///
/// The player package runs as the **user**, every other package as SYSTEM.
/// </summary>
public sealed class AppInstaller
{
    /// <summary>
    /// Serializes our own execution: there is one installation slot per OS, so two
    /// installs running concurrently would collide with each other. The second one _waits_
    /// (up to 20 minutes), instead of being reported as broken.
    ///
    /// Static, so that every instance shares the one slot.
    /// </summary>
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);

    /// <summary>
    /// The package that currently occupies the installation slot, or null while the slot is
    /// free.
    /// </summary>
    public static string? Installing { get; private set; }

    private readonly HttpClient _http;

    public AppInstaller(HttpClient http) => _http = http;

    /// <summary>
    /// True for exactly our own two packages — the ones that must carry a SHA-256 in their
    /// release and our valid signature before they run.
    /// </summary>
    public static bool IsOurPackage(string package) =>
        package is "net.dratano.windows" or "net.dratano.windows.monitoring";

    /// <summary>
    /// True for the one package that is installed in the **interactive user's** session
    /// instead of as SYSTEM.
    /// </summary>
    public static bool RunsAsUser(string package) => package == "net.dratano.windows";

    /// <summary>
    /// The installer's command line: a .msi is run by msiexec with /qn and /norestart, so it
    /// runs unattended; every other installer gets /S.
    /// </summary>
    public static string SilentArgs(string file, string package) =>
        file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
            ? $"/i \"{file}\" /qn /norestart"
            : "/S";

    /// <param name="progress">
    /// Reports which step the install is in. Optional.
    /// </param>
    public async Task<string> InstallAsync(StoreRelease r,
        CancellationToken ct, Func<string, Task>? progress = null)
    {
        progress ??= _ => Task.CompletedTask;
        if (!await OneAtATime.WaitAsync(TimeSpan.FromMinutes(20), ct))
            return "error: another install is still running";
        Installing = r.Package;
        string? userCopy = null;   // see below: this is ours to clean up wherever we run
        try
        {
            await progress($"downloading {r.Package} {r.VersionName}");
            var file = await DownloadAsync(r, ct);

            // Before anything executes: our own packages must carry our valid signature.
            if (IsOurPackage(r.Package) && !Authenticode.IsOurs(file, out var detail))
            {
                TryDelete(file);
                return $"error: installer refused ({detail})";
            }

            // A USER package cannot run before someone has signed in: there is no user session
            // to put it into, so refuse now instead of pretending to install.
            if (RunsAsUser(r.Package) && !SessionLauncher.HasUserSession())
                return "error: no user is signed in (the player installs into the user's account) - retried later";

            // The installer is launched as the user, so it is copied out of the downloads
            // folder into the installers folder first.
            if (RunsAsUser(r.Package))
            {
                var userDir = Paths.Ensure(Path.Combine(Paths.Root, "installers"));
                userCopy = Path.Combine(userDir, Path.GetFileName(file));
                File.Copy(file, userCopy, true);
                TryDelete(file);
                file = userCopy;
            }
            await progress($"installing {r.Package} {r.VersionName}");

            // The .msi is run by msiexec.exe itself, with the file as its argument.
            var exe = file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                ? "msiexec.exe"
                : file;
            var args = SilentArgs(file, r.Package);

            Log.Info($"install {r.Package} {r.VersionName} " +
                     $"({(RunsAsUser(r.Package) ? "user" : "system")})");
            var code = RunsAsUser(r.Package)
                ? await RunAsUserAsync(exe, args, ct)
                : await RunAsSystemAsync(exe, args, ct);

            TryDelete(file);

            return code switch
            {
                0 => $"installed {r.Package} {r.VersionName}",
                3010 => $"installed {r.Package} {r.VersionName} (restart needed)",
                _ => $"error: installer exit code {code}",
            };
        }
        finally
        {
            // Already gone on the success path, so this only ever matters when the
            // install threw.
            if (userCopy is not null) TryDelete(userCopy);
            Installing = null;
            OneAtATime.Release();
        }
    }

    /// <summary>
    /// Downloads the binary and verifies it before anything executes it.
    /// The hash that we accept is the one from the release document;
    /// the size is a cheap first plausibility check.
    /// </summary>
    public async Task<string> DownloadAsync(StoreRelease r, CancellationToken ct)
    {
        // Defense in depth: nothing is downloaded from a host other than the allowed one.
        if (!AppStore.IsAllowedUrl(r.Url))
            throw new InvalidOperationException("download address not allowed");
        // Named by the server per VERSION: another version of the same package must not
        // overwrite the file the current one is running from.
        var name = Path.GetFileName(new Uri(r.Url).LocalPath);
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            name = $"{AgentInfo.StoreKey(r.Package)}-{r.VersionCode}.exe";
        // The installer decides from the extension, so a name without .exe or .msi
        // gets .exe.
        var isMsi = name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !isMsi) name += ".exe";

        var file = Path.Combine(Paths.Downloads, name);

        using var res = await _http.GetAsync(r.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        await using (var src = await res.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(file))
            await src.CopyToAsync(dst, ct);

        var info = new FileInfo(file);
        if (r.Size is > 0 && info.Length != r.Size)
        {
            TryDelete(file);
            throw new InvalidOperationException($"size {info.Length} != {r.Size}");
        }
        if (r.Sha256 is not null)
        {
            var got = await Sha256Async(file, ct);
            if (!string.Equals(got, r.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(file);
                throw new InvalidOperationException("sha256 mismatch");
            }
        }
        else if (IsOurPackage(r.Package))
        {
            // No reference value means nothing to verify against: for our own packages
            // that is treated the same as a wrong file.
            TryDelete(file);
            throw new InvalidOperationException("the release has no sha256");
        }
        return file;
    }

    public static async Task<string> Sha256Async(string file, CancellationToken ct)
    {
        await using var fs = File.OpenRead(file);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>Runs the installer in our own process tree (SYSTEM).</summary>
    /// <param name="timeout">
    /// How long to wait for the installer. Null keeps the 15-minute cap.
    /// </param>
    public static async Task<int> RunAsSystemAsync(string exe, string args,
        CancellationToken ct, TimeSpan? timeout = null)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new InvalidOperationException("installer did not start");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? TimeSpan.FromMinutes(15));
        try { await p.WaitForExitAsync(cts.Token); }
        // Past the cap the installer is stopped, so the slot is not freed while it still runs.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { p.Kill(true); throw; }
        return p.ExitCode;
    }

    /// <summary>
    /// Runs the installer in the interactive user's session (<see cref="SessionLauncher"/>)
    /// and waits up to 15 minutes for it.
    /// </summary>
    private static async Task<int> RunAsUserAsync(string exe, string args, CancellationToken ct)
    {
        var pid = SessionLauncher.Start(exe, args, null, true);
        Process p;
        try { p = Process.GetProcessById(pid); }
        catch (ArgumentException) { return 0; }   // gone before it could be observed
        using (p)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromMinutes(15));
            try { await p.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { p.Kill(true); throw; }
            try { return p.ExitCode; }
            catch { return 0; }
        }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch { /* best effort */ }
    }
}
