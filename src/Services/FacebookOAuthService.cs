using AllaNia.Options;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;

namespace AllaNia.Services;

public sealed class FacebookOAuthService(HttpClient http, IOptions<FacebookOptions> options)
{
    public string BuildLoginUrl(string redirectUri, string state)
    {
        var facebook = options.Value;
        return QueryHelpers.AddQueryString($"{facebook.DialogBaseUrl}/{facebook.GraphApiVersion}/dialog/oauth", new Dictionary<string, string?>
        {
            ["client_id"] = facebook.AppId,
            ["redirect_uri"] = redirectUri,
            ["state"] = state,
            ["scope"] = facebook.Scopes,
        });
    }

    public async Task<FacebookToken> ExchangeCodeAsync(string code, string redirectUri, CancellationToken cancellationToken)
    {
        var facebook = options.Value;
        var url = QueryHelpers.AddQueryString(facebook.GraphUrl("oauth/access_token"), new Dictionary<string, string?>
        {
            ["client_id"] = facebook.AppId,
            ["client_secret"] = facebook.AppSecret,
            ["redirect_uri"] = redirectUri,
            ["code"] = code,
        });
        var json = await GraphApi.ReadAsync(http.GetAsync(url, cancellationToken), cancellationToken);

        return new FacebookToken(
            json.GetProperty("access_token").GetString()!,
            json.TryGetProperty("expires_in", out var expiresIn) ? expiresIn.GetInt64() : null);
    }

    public async Task<FacebookProfile> GetMeAsync(string accessToken, CancellationToken cancellationToken)
    {
        var url = QueryHelpers.AddQueryString(options.Value.GraphUrl("me?fields=id,name"), "access_token", accessToken);
        var json = await GraphApi.ReadAsync(http.GetAsync(url, cancellationToken), cancellationToken);

        return new FacebookProfile(json.GetProperty("id").GetString()!, json.GetProperty("name").GetString()!);
    }
}
