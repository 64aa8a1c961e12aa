using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using TormeZo.Core.Rtdb;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TormeZo.Tests;

/// <summary>stubs/Rtdb started in-process on a free loopback port.</summary>
public sealed class StubServer : IAsyncLifetime
{
    private WebApplication? _app;

    public string Url { get; private set; } = "";
    public RtdbClient Db { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = RtdbStub.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
        Db = new RtdbClient(Url);
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.StopAsync();
    }

    /// <summary>Polls a path until its value satisfies <paramref name="until"/>; the last value otherwise.</summary>
    public async Task<JsonNode?> WaitAsync(string path, Func<JsonNode?, bool> until, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        JsonNode? v;
        do
        {
            v = await Db.GetAsync(path, default);
            if (until(v)) break;
            await Task.Delay(100);
        } while (DateTime.UtcNow < end);
        return v;
    }
}
