using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using TormeZo.Core.Ipc;

namespace TormeZo.Helper;

/// <summary>
/// TormeZoHelper.exe: started by the service (HelperHost) with <c>--token &lt;hex&gt;</c> in the
/// signed-in user's session, for what only a process on the user's desktop can do: keys, display
/// modes, block windows, screenshots. The main thread runs a hidden WinForms message loop; the pipe
/// is served on a background task, and when the service closes the pipe the helper exits.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (OpArgs.Token(args) is not { } token) return 2;

        // Per-monitor aware: screen bounds, screenshots and block windows in real pixels.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var ui = SynchronizationContext.Current!;
        var context = new ApplicationContext();   // no form: nothing shows until block_on
        var exitCode = 0;
        _ = Task.Run(async () =>
        {
            try { await ServeAsync(token, new Ops(ui)); }
            catch { exitCode = 1; }   // no pipe, or it broke: nothing to report to, just go
            finally { ui.Post(_ => context.ExitThread(), null); }
        });
        Application.Run(context);
        return exitCode;
    }

    private static async Task ServeAsync(string token, Ops ops)
    {
        using var pipe = new NamedPipeClientStream(".", HelperProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The service made the pipe before starting us and waits 20 s for us.
        await pipe.ConnectAsync(15_000);
        var utf8 = new UTF8Encoding(false);
        using var reader = new StreamReader(pipe, utf8, false, 64 * 1024, leaveOpen: true);
        using var writer = new StreamWriter(pipe, utf8, 64 * 1024, leaveOpen: true) { AutoFlush = true };

        // The hello: the token proves we are the helper this service just started.
        await writer.WriteLineAsync(JsonSerializer.Serialize(new HelperProtocol.Response { Ok = true, Text = token }));
        while (await reader.ReadLineAsync() is { } line)
        {
            if (line.Length == 0) continue;   // answering it would put every later answer one off
            await writer.WriteLineAsync(JsonSerializer.Serialize(ops.Handle(line)));
        }
    }
}
