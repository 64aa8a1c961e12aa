using System.Text.Json.Nodes;
using TormeZo.Core.Rtdb;

namespace TormeZo.Tests;

/// <summary>The RTDB client and stream against stubs/Rtdb.</summary>
public sealed class RtdbTests(StubServer stub) : IClassFixture<StubServer>
{
    [Fact]
    public async Task Client_puts_patches_posts_gets_and_deletes()
    {
        var db = stub.Db;
        Assert.True(await db.PutAsync("t/dev", new() { ["a"] = 1, ["b"] = "x" }, default));
        Assert.True(await db.PatchAsync("t/dev", new() { ["b"] = "y", ["c"] = true }, default));
        Assert.True(await db.PostAsync("t/dev/log", new() { ["m"] = "first" }, default));
        var dev = (JsonObject)(await db.GetAsync("t/dev", default))!;
        Assert.Equal((1, "y", true), ((int)dev["a"]!, (string)dev["b"]!, (bool)dev["c"]!));
        Assert.Equal("first", (string)((JsonObject)dev["log"]!).Single().Value!["m"]!);
        Assert.True(await db.DeleteAsync("t/dev", default));
        Assert.Null(await db.GetAsync("t/dev", default));
    }

    [Fact]
    public async Task Client_reports_an_unreachable_database_without_throwing()
    {
        var dead = new RtdbClient("http://127.0.0.1:9");
        Assert.False(await dead.PutAsync("x", 1, default));
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => dead.GetAsync("x", default));
    }

    [Fact]
    public async Task Stream_sees_a_later_write_to_its_path()
    {
        await stub.Db.PutAsync("t/watch", new() { ["v"] = 1 }, default);
        var stream = new RtdbStream(stub.Db.Url("t/watch"), "watch");
        var seen = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        stream.OnValue += v => { if (v?["v"]?.ToString() == "2" && v["w"]?.ToString() == "3") seen.TrySetResult(v.DeepClone()); };
        using var cts = new CancellationTokenSource();
        var run = stream.RunAsync(cts.Token);
        await Task.Delay(300);
        await stub.Db.PutAsync("t/watch/v", 2, default);
        await stub.Db.PatchAsync("t/watch", new() { ["w"] = 3 }, default);
        Assert.Same(seen.Task, await Task.WhenAny(seen.Task, Task.Delay(10000)));
        cts.Cancel();
        await run;
    }
}
