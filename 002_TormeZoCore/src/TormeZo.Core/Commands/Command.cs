using System.Text.RegularExpressions;

namespace TormeZo.Core.Commands;

/// <summary>
/// A command of the form `name:args`, colon-delimited. Exceptions:
/// (a) `download` splits its payload at the ":" that precedes a rooted Windows path
///     ("https://host/a.mp4:D:\..."), otherwise at the last colon unless the text before it ends
///     in an http/https scheme or that colon is the URL's port ("https://host:8443/a.mp4");
/// (b) commands whose single argument itself contains colons (diag, input_text, ...) keep
///     everything after the first colon as one argument.
/// </summary>
public sealed record Command(string Raw, string Name, IReadOnlyList<string> Args)
{
    public string Arg(int i, string fallback = "") => i < Args.Count ? Args[i] : fallback;

    public int IntArg(int i, int fallback) =>
        i < Args.Count && int.TryParse(Args[i], out var v) ? v : fallback;
}

public static partial class CommandParser
{
    // Commands whose remaining text carries colons of its own.
    private static readonly HashSet<string> RestAsOne = new(StringComparer.Ordinal)
    {
        "diag", "input_text", "set_timezone", "bluetooth", "provision_license", "audio_test",
    };

    public static Command? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();

        int i = raw.IndexOf(':');
        if (i < 0) return new Command(raw, raw, []);

        var name = raw[..i];
        var rest = raw[(i + 1)..];

        if (name == "download")
            return new Command(raw, name, SplitDownload(rest));

        if (RestAsOne.Contains(name))
            return new Command(raw, name, [rest]);

        return new Command(raw, name, rest.Split(':'));
    }

    internal static string[] SplitDownload(string rest)
    {
        var m = DrivePath().Match(rest);
        if (m.Success && m.Index > 0)
            return [rest[..m.Index], rest[(m.Index + 1)..]];

        int k = rest.LastIndexOf(':');
        if (k <= 0 || rest[..k].EndsWith("http", StringComparison.OrdinalIgnoreCase) ||
            rest[..k].EndsWith("https", StringComparison.OrdinalIgnoreCase) ||
            rest[..k].Split("://") is [_, var authority] && !authority.Contains('/'))
            return [rest];
        return [rest[..k], rest[(k + 1)..]];
    }

    // ":C:\" — the colon directly before a rooted Windows path.
    [GeneratedRegex(@":[A-Za-z]:\\")]
    private static partial Regex DrivePath();
}
