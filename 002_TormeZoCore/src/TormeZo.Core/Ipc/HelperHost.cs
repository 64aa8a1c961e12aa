using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using TormeZo.Core.Session;
using TormeZo.Core.Sys;

namespace TormeZo.Core.Ipc;

/// <summary>
/// The service side of the helper pair. On demand it starts TormeZoHelper.exe in the
/// active user's session via <see cref="SessionLauncher"/> (as SYSTEM in that session, or as the
/// user if that fails) and talks to it over a named pipe. The pipe admits SYSTEM, Administrators
/// and interactive users; the client must be the helper executable and present a one-time token.
/// </summary>
public sealed class HelperHost : IDisposable
{
    private readonly string _helperExe;
    private NamedPipeServerStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private int _nextId;
    private int _helperPid;
    private readonly SemaphoreSlim _io = new(1, 1);
    private string _token = "";
    private DateTime _lastStartUtc = DateTime.MinValue;

    public HelperHost(string? helperExe = null) =>
        _helperExe = helperExe ?? Path.Combine(Paths.InstallDir, "TormeZoHelper.exe");

    public bool Connected => _pipe?.IsConnected == true;

    /// <summary>Ensures a helper is running in the user's session and connected.
    /// False when there is no user session or the helper could not be started and verified.
    /// Held under the same lock as requests, so no caller resets the pipe another one is using.</summary>
    public async Task<bool> EnsureAsync(CancellationToken ct)
    {
        await _io.WaitAsync(ct);
        try { return await ConnectAsync(ct); }
        finally { _io.Release(); }
    }

    private async Task<bool> ConnectAsync(CancellationToken ct)
    {
        if (Connected && _helperPid > 0 && ProcessAlive(_helperPid)) return true;
        // No user at the console, or a start was tried less than 5 s ago — we come back next tick.
        if (!SessionLauncher.HasUserSession()) return false;
        if (DateTime.UtcNow - _lastStartUtc < TimeSpan.FromSeconds(5)) return false;
        _lastStartUtc = DateTime.UtcNow;

        Reset();
        if (!File.Exists(_helperExe)) { Log.Warn("helper missing: " + _helperExe); return false; }

        _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        try { _pipe = CreatePipe(); }
        catch (Exception e) { Log.Warn("helper pipe not created (another process holds the name?): " + e.Message); Reset(); return false; }

        var wait = _pipe.WaitForConnectionAsync(ct);
        try
        {
            _helperPid = SessionLauncher.StartAsSystemInSession(_helperExe, "--token " + _token);
        }
        catch (Exception e)
        {
            // Starting as SYSTEM in the session failed: start the helper as the user instead.
            Log.Warn("helper as SYSTEM in the session failed (" + e.Message + ") - starting it as the user");
            try { _helperPid = SessionLauncher.Start(_helperExe, "--token " + _token, null, false); }
            catch (Exception e2) { Log.Warn("helper start failed: " + e2.Message); Reset(); return false; }
        }

        if (await Task.WhenAny(wait, Task.Delay(TimeSpan.FromSeconds(20), ct)) != wait || !_pipe.IsConnected)
        { Log.Warn("helper did not connect"); Reset(); return false; }
        if (!ClientIsOurHelper(_pipe, out var why)) { Log.Warn("pipe client refused: " + why); Reset(); return false; }

        _reader = new StreamReader(_pipe, new UTF8Encoding(false), false, 64 * 1024, leaveOpen: true);
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false), 64 * 1024, leaveOpen: true) { AutoFlush = true };

        var hello = await ReadAsync(TimeSpan.FromSeconds(10), ct);
        if (hello is null || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(hello.Text ?? ""), Encoding.ASCII.GetBytes(_token)))
        { Log.Warn("helper hello refused"); Reset(); return false; }

        Log.Info($"helper connected (pid {_helperPid}, user {SystemInfo.ConsoleUser()})");
        return true;
    }

    public async Task<HelperProtocol.Response> RequestAsync(string op,
        Dictionary<string, string>? args, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        await _io.WaitAsync(ct);
        try
        {
            if (!await ConnectAsync(ct)) return new HelperProtocol.Response { Ok = false, Error = "no user session on screen" };
            var req = new HelperProtocol.Request { Id = Interlocked.Increment(ref _nextId), Op = op, Args = args };
            await _writer!.WriteLineAsync(JsonSerializer.Serialize(req).AsMemory(), ct);
            var resp = await ReadAsync(timeout ?? TimeSpan.FromSeconds(10), ct);
            if (resp is null) { Reset(); return new HelperProtocol.Response { Ok = false, Error = "helper did not answer" }; }
            return resp;
        }
        catch (IOException) { Reset(); return new HelperProtocol.Response { Ok = false, Error = "helper disconnected" }; }
        finally { _io.Release(); }
    }

    private async Task<HelperProtocol.Response?> ReadAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            var line = await _reader!.ReadLineAsync(cts.Token);
            return line is null ? null : JsonSerializer.Deserialize<HelperProtocol.Response>(line);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        // SYSTEM and Administrators get full control; interactive users, where the helper runs,
        // get read/write.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(HelperProtocol.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            64 * 1024, 64 * 1024, security);
    }

    private bool ClientIsOurHelper(NamedPipeServerStream pipe, out string why)
    {
        why = "";
        if (!Native.GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid)) { why = "no client pid"; return false; }
        try
        {
            using var p = Process.GetProcessById((int)pid);
            var file = p.MainModule?.FileName ?? "";
            if (!string.Equals(Path.GetFullPath(file), Path.GetFullPath(_helperExe), StringComparison.OrdinalIgnoreCase))
            { why = "client is " + file; return false; }
            return true;
        }
        catch (Exception e) { why = e.Message; return false; }
    }

    private static bool ProcessAlive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; } catch { return false; }
    }

    private void Reset()
    {
        try { _reader?.Dispose(); } catch { }
        try { _writer?.Dispose(); } catch { }
        try { _pipe?.Dispose(); } catch { }
        _reader = null; _writer = null; _pipe = null;
        // Kill a helper that outlived its pipe rather than leak one per reconnect.
        if (_helperPid > 0 && ProcessAlive(_helperPid))
        {
            try { using var p = Process.GetProcessById(_helperPid); p.Kill(); } catch { }
        }
        _helperPid = 0;
    }

    public void Dispose() => Reset();
}
