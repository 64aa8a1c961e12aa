namespace TormeZo.Core.Commands;

public delegate Task<string> CommandHandler(Command command, CancellationToken ct);

/// <summary>
/// Maps command names to handlers, each with its own timeout. A handler registered as "press_"
/// covers every press_* command; names without a handler report "unsupported on windows".
/// New actions are added by registering, not by editing a chain.
/// </summary>
public sealed class CommandDispatcher
{
    public const string Unsupported = "unsupported on windows";

    private readonly Dictionary<string, (CommandHandler Handler, TimeSpan Timeout)> _handlers =
        new(StringComparer.Ordinal);

    public CommandDispatcher Register(string name, CommandHandler handler, TimeSpan? timeout = null)
    {
        _handlers[name] = (handler, timeout ?? TimeSpan.FromMinutes(10));
        return this;
    }

    public bool CanHandle(string name) => Find(name) is not null;

    private (CommandHandler Handler, TimeSpan Timeout)? Find(string name)
    {
        if (_handlers.TryGetValue(name, out var h)) return h;
        if (name.StartsWith("press_", StringComparison.Ordinal) && _handlers.TryGetValue("press_", out var p)) return p;
        return null;
    }

    /// <summary>Runs the handler with a per-command wall clock, so a hung handler cannot stall
    /// the command loop.</summary>
    public async Task<string> ExecuteAsync(Command command, CancellationToken ct)
    {
        var found = Find(command.Name);
        if (found is null) return Unsupported + ": " + command.Name;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(found.Value.Timeout);
        try
        {
            var result = await found.Value.Handler(command, cts.Token);
            return string.IsNullOrWhiteSpace(result) ? "success" : result;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return "error: " + command.Name + " timed out";
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            Log.Error("command " + command.Name + " failed", e);
            return "error: " + e.Message;
        }
    }
}
