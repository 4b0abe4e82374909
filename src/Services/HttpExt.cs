/*
 * Adds an HttpClient helper that streams a URL's response and deserialises it as JSON with
 * case-insensitive property names.
 */
using System.Text.Json;

namespace BeldeMex.Services;

internal static class HttpExt
{
    public static async Task<T?> GetFromJsonAsyncSafe<T>(this HttpClient http, string url, CancellationToken ct)
    {
        await using var s = await http.GetStreamAsync(url, ct);
        return await JsonSerializer.DeserializeAsync<T>(s, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, ct);
    }
}
