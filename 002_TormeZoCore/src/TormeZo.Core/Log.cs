using System.Text;

namespace TormeZo.Core;

/// <summary>The agent's log: timestamped lines in monitoring.log, rolled to monitoring.1.log past
/// about 5 MB. Logging never throws.</summary>
public static class Log
{
    private const long RollAt = 5 * 1024 * 1024;
    private static readonly object Gate = new();

    /// <summary>Also hands each line here (console runs).</summary>
    public static Action<string>? Echo { get; set; }

    private static string File => Path.Combine(Paths.Monitoring, "monitoring.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception e) => Write("ERROR", $"{message}: {e}");

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
        try { Echo?.Invoke(line); } catch { }
        lock (Gate)
        {
            try
            {
                var file = File;
                var info = new FileInfo(file);
                if (info.Exists && info.Length > RollAt)
                    System.IO.File.Move(file, Path.Combine(Paths.Monitoring, "monitoring.1.log"), true);
                System.IO.File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { /* a log that cannot be written must not stop the agent */ }
        }
    }

    /// <summary>The last <paramref name="lines"/> lines of the log (for the bug report).</summary>
    public static string Tail(int lines)
    {
        lock (Gate)
        {
            try
            {
                using var fs = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(fs, Encoding.UTF8);
                var last = new Queue<string>(lines);
                while (reader.ReadLine() is { } line)
                {
                    if (last.Count == lines) last.Dequeue();
                    last.Enqueue(line);
                }
                return string.Join(Environment.NewLine, last);
            }
            catch (Exception e) { return "(log not readable: " + e.Message + ")"; }
        }
    }
}
