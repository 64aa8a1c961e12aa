using System.Text.Json.Nodes;

namespace TormeZo.Core.Rtdb;

/// <summary>The Firebase Realtime Database, as the agent uses it. Writes answer true when they
/// landed and false when the database was unreachable or refused them; they never throw but for
/// cancellation.</summary>
public interface IRtdb
{
    /// <summary>The REST address of a path: {base}/{path}.json.</summary>
    string Url(string path);

    /// <summary>The value at a path; throws when the database cannot be reached.</summary>
    Task<JsonNode?> GetAsync(string path, CancellationToken ct);

    Task<bool> PutAsync(string path, object? value, CancellationToken ct);

    /// <summary>Lets callers write a target-typed <c>new() { ["k"] = v }</c>.</summary>
    Task<bool> PutAsync(string path, Dictionary<string, object?> value, CancellationToken ct);

    Task<bool> PatchAsync(string path, Dictionary<string, object?> values, CancellationToken ct);

    /// <summary>Adds a child under a generated push id.</summary>
    Task<bool> PostAsync(string path, Dictionary<string, object?> value, CancellationToken ct);

    Task<bool> DeleteAsync(string path, CancellationToken ct);
}
