using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace TormeZo.Core.Upload;

/// <summary>
/// Files to the MDM storage: the API hands out a signed upload URL for the device's folder,
/// the bytes then go straight there.
/// </summary>
public sealed class MdmUploader(HttpClient http, string endpoint)
{
    /// <summary>Uploads <paramref name="bytes"/> as {folder}/{fileName} of device <paramref name="mac"/> and returns
    /// the file's URL. Throws on any failure (a refused request, an answer without uploadUrl/fileUrl).</summary>
    public async Task<string> PutAsync(string mac, string folder, string fileName, string contentType, byte[] bytes, CancellationToken ct)
    {
        var ask = new Dictionary<string, object>
        {
            ["mac"] = mac, ["folder"] = folder, ["fileName"] = fileName, ["contentType"] = contentType, ["size"] = bytes.Length,
        };
        JsonObject? answer;
        using (var res = await http.PostAsJsonAsync(endpoint, ask, ct))
        {
            res.EnsureSuccessStatusCode();
            answer = JsonNode.Parse(await res.Content.ReadAsStringAsync(ct)) as JsonObject;
        }
        var uploadUrl = Field(answer, "uploadUrl");
        var fileUrl = Field(answer, "fileUrl");

        using var content = new ByteArrayContent(bytes);
        // verbatim: a signed URL is bound to the exact content type it was asked for
        content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        using (var res = await http.PutAsync(uploadUrl, content, ct))
            res.EnsureSuccessStatusCode();
        return fileUrl;
    }

    private static string Field(JsonObject? answer, string name) =>
        answer?[name] is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrEmpty(s)
            ? s
            : throw new InvalidDataException($"upload-url answer without {name}");
}
