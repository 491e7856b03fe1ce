using System.Text.Json;

namespace AllaNia.Services;

public static class GraphApi
{
    // Throws with Facebook's own message when the answer is an error.
    public static async Task<JsonElement> ReadAsync(Task<HttpResponseMessage> request, CancellationToken cancellationToken)
    {
        using var response = await request;
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        if (json.TryGetProperty("error", out var error))
            throw new InvalidOperationException(error.GetProperty("message").GetString());

        return json;
    }
}
