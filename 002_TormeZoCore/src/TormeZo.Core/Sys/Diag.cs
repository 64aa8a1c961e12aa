using System.Diagnostics;
using System.Text;

namespace TormeZo.Core.Sys;

/// <summary>The dashboard's diag command: one command line through cmd.exe, its output and exit code.</summary>
public static class Diag
{
    private const int MaxOutput = 64 * 1024;

    /// <summary>
    /// Runs <paramref name="commandLine"/> with <c>cmd.exe /c</c> and answers
    /// {id, command, exit, output, started_at, finished_at}: output is stdout and stderr together
    /// (the last 64 K characters), times in unix ms. A process that cannot start gives exit -1 and
    /// the reason as output. On cancellation the whole process tree is killed and the cancellation rethrown.
    /// </summary>
    public static async Task<Dictionary<string, object?>> RunAsync(string id, string commandLine, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var started = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Dictionary<string, object?> Result(int exit, string output) => new()
        {
            ["id"] = id,
            ["command"] = commandLine,
            ["exit"] = exit,
            ["output"] = output,
            ["started_at"] = started,
            ["finished_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
        {
            // /s + outer quotes: cmd takes the line verbatim, whatever quotes it holds
            Arguments = "/s /c \"" + commandLine + "\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        Process p;
        try { p = Process.Start(psi) ?? throw new InvalidOperationException("cmd.exe did not start"); }
        catch (Exception ex) { return Result(-1, ex.Message); }

        using (p)
        {
            var output = new StringBuilder();
            var pumps = Task.WhenAll(Pump(p.StandardOutput, output), Pump(p.StandardError, output));
            try { await p.WaitForExitAsync(ct); }
            catch (OperationCanceledException)
            {
                try { p.Kill(entireProcessTree: true); } catch { /* already gone */ }
                throw;
            }
            // a child left running (start ...) can hold the pipes open: don't wait for it
            await Task.WhenAny(pumps, Task.Delay(TimeSpan.FromSeconds(2), CancellationToken.None));
            string text;
            lock (output) text = output.Length > MaxOutput ? output.ToString(output.Length - MaxOutput, MaxOutput) : output.ToString();
            return Result(p.ExitCode, text);
        }
    }

    /// <summary>Copies one stream into the shared buffer, dropping the front once it is well past the limit.</summary>
    private static async Task Pump(StreamReader reader, StringBuilder into)
    {
        var buf = new char[4096];
        try
        {
            int n;
            while ((n = await reader.ReadAsync(buf, CancellationToken.None)) > 0)
                lock (into)
                {
                    into.Append(buf, 0, n);
                    if (into.Length > 2 * MaxOutput) into.Remove(0, into.Length - MaxOutput);
                }
        }
        catch { /* the pipe closed under us: keep what was read */ }
    }
}
