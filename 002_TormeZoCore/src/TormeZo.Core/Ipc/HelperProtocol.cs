namespace TormeZo.Core.Ipc;

/// <summary>
/// The pipe protocol between the service and TormeZoHelper.exe: one JSON object a line.
/// The helper's first line is a <see cref="Response"/> whose Text is the token it was started with.
/// </summary>
public static class HelperProtocol
{
    public const string PipeName = "dratano-monitoring-helper";

    public sealed class Request
    {
        public int Id { get; set; }
        public string Op { get; set; } = "";
        public Dictionary<string, string>? Args { get; set; }
    }

    public sealed class Response
    {
        public bool Ok { get; set; }
        public string? Text { get; set; }
        public string? Error { get; set; }
    }
}
