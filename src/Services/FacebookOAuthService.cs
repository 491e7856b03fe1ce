/*
 * Does the server side of Facebook login: builds the dialog address, trades the returned code for
 * a user token, and reads that user's id and name; both Graph calls throw via GraphApi.ReadAsync
 * on an error answer.
 */
using AllaNia.Options;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;

namespace AllaNia.Services;

public sealed class FacebookOAuthService(HttpClient http, IOptions<FacebookOptions> options)
{
    /// <summary>
    /// QueryHelpers URL-encodes each value; state comes back to the callback unchanged.
    /// </summary>
    public string BuildLoginUrl(string redirectUri, string state) => QueryHelpers.AddQueryString(
        $"{options.Value.DialogBaseUrl}/{options.Value.GraphApiVersion}/dialog/oauth",
        new Dictionary<string, string?> { ["client_id"] = options.Value.AppId, ["redirect_uri"] = redirectUri, ["state"] = state, ["scope"] = options.Value.Scopes });

    /// <summary>
    /// redirectUri must match the one BuildLoginUrl sent; an expires_in of 5184000 gives 5184000
    /// seconds (60 days), and no expires_in gives null.
    /// </summary>
    public async Task<(string AccessToken, long? ExpiresInSeconds)> ExchangeCodeAsync(string code, string redirectUri, CancellationToken cancellationToken)
    {
        var facebook = options.Value;
        var url = QueryHelpers.AddQueryString(facebook.GraphUrl("oauth/access_token"), new Dictionary<string, string?>
            { ["client_id"] = facebook.AppId, ["client_secret"] = facebook.AppSecret, ["redirect_uri"] = redirectUri, ["code"] = code });
        var json = await GraphApi.ReadAsync(http.GetAsync(url, cancellationToken), cancellationToken);

        return (json.GetProperty("access_token").GetString()!, json.TryGetProperty("expires_in", out var expiresIn) ? expiresIn.GetInt64() : null);
    }

    public async Task<(string Id, string Name)> GetMeAsync(string accessToken, CancellationToken cancellationToken)
    {
        // The path already holds a query, so the token is appended with &, e.g.
        // me?fields=id,name&access_token=...
        var url = QueryHelpers.AddQueryString(options.Value.GraphUrl("me?fields=id,name"), "access_token", accessToken);
        var json = await GraphApi.ReadAsync(http.GetAsync(url, cancellationToken), cancellationToken);

        return (json.GetProperty("id").GetString()!, json.GetProperty("name").GetString()!);
    }
}
