using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using TormeZo.Core.Sys;

namespace TormeZo.Core.Session;

/// <summary>
/// Starts processes from the service (SYSTEM, session 0) on the interactive desktop of the console
/// session: either as SYSTEM moved into that session, or as the signed-in user. Both return the pid
/// and throw <see cref="Win32Exception"/> when the process could not be started.
/// </summary>
public static class SessionLauncher
{
    private const uint NoSession = 0xFFFFFFFF;
    private const uint TOKEN_ASSIGN_PRIMARY = 0x0001, TOKEN_DUPLICATE = 0x0002, TOKEN_QUERY = 0x0008;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400, CREATE_NO_WINDOW = 0x08000000;
    private const int STARTF_USESHOWWINDOW = 0x00000001;
    private const short SW_HIDE = 0;
    private const int ERROR_NO_TOKEN = 1008;

    /// <summary>True when a user is signed in at the console.</summary>
    public static bool HasUserSession() => SystemInfo.ConsoleUser() != null;

    /// <summary>Starts <paramref name="exe"/> as SYSTEM in the console session (the service's own token,
    /// moved into that session). Returns the pid.</summary>
    public static int StartAsSystemInSession(string exe, string args)
    {
        var session = ConsoleSession();
        IntPtr own = IntPtr.Zero, token = IntPtr.Zero;
        try
        {
            if (!Native.OpenProcessToken(Native.GetCurrentProcess(), TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY, out own))
                throw Fail("OpenProcessToken");
            token = Primary(own);
            // Changing the session needs SeTcbPrivilege, which the service's SYSTEM token has enabled.
            if (!Native.SetTokenInformation(token, TokenSessionId, ref session, sizeof(uint)))
                throw Fail("SetTokenInformation(TokenSessionId)");
            return Create(token, exe, args, IntPtr.Zero, null, hidden: false);
        }
        finally { Close(token); Close(own); }
    }

    /// <summary>Starts <paramref name="exe"/> as the user signed in at the console, with that user's
    /// environment; <paramref name="hidden"/> gives it no window. Returns the pid.</summary>
    public static int Start(string exe, string args, string? workDir, bool hidden)
    {
        var session = ConsoleSession();
        IntPtr user = IntPtr.Zero, token = IntPtr.Zero, env = IntPtr.Zero;
        try
        {
            // Fails with ERROR_NO_TOKEN when nobody is signed in.
            if (!Native.WTSQueryUserToken(session, out user)) throw Fail("WTSQueryUserToken");
            token = Primary(user);
            // The user's own variables (USERPROFILE, APPDATA, TEMP ...), not the service's.
            if (!Native.CreateEnvironmentBlock(out env, token, false)) throw Fail("CreateEnvironmentBlock");
            return Create(token, exe, args, env, workDir, hidden);
        }
        finally
        {
            if (env != IntPtr.Zero) Native.DestroyEnvironmentBlock(env);
            Close(token); Close(user);
        }
    }

    private static uint ConsoleSession()
    {
        var session = Native.WTSGetActiveConsoleSessionId();
        if (session == NoSession) throw new Win32Exception(ERROR_NO_TOKEN, "no session is attached to the console");
        return session;
    }

    private static IntPtr Primary(IntPtr token)
    {
        if (!Native.DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primary))
            throw Fail("DuplicateTokenEx");
        return primary;
    }

    private static int Create(IntPtr token, string exe, string args, IntPtr env, string? workDir, bool hidden)
    {
        // CreateProcessW may write into the command line, so it goes in a writable buffer.
        var cmd = new StringBuilder(1024).Append('"').Append(exe).Append('"');
        if (!string.IsNullOrEmpty(args)) cmd.Append(' ').Append(args);

        var si = new Native.STARTUPINFO
        {
            cb = Marshal.SizeOf<Native.STARTUPINFO>(),
            lpDesktop = @"winsta0\default",
        };
        uint flags = env != IntPtr.Zero ? CREATE_UNICODE_ENVIRONMENT : 0;
        if (hidden)
        {
            si.dwFlags = STARTF_USESHOWWINDOW;
            si.wShowWindow = SW_HIDE;
            flags |= CREATE_NO_WINDOW;
        }

        // A rooted exe is also passed as the application name, so no search path is consulted.
        var app = Path.IsPathRooted(exe) ? exe : null;
        if (!Native.CreateProcessAsUser(token, app, cmd, IntPtr.Zero, IntPtr.Zero, false, flags, env,
                string.IsNullOrEmpty(workDir) ? null : workDir, ref si, out var pi))
            throw Fail("CreateProcessAsUser " + exe);
        Close(pi.hThread);
        Close(pi.hProcess);
        return pi.dwProcessId;
    }

    private static Win32Exception Fail(string what)
    {
        var err = Marshal.GetLastPInvokeError();
        return new Win32Exception(err, $"{what} failed: {new Win32Exception(err).Message}");
    }

    private static void Close(IntPtr handle)
    {
        if (handle != IntPtr.Zero) Native.CloseHandle(handle);
    }
}
