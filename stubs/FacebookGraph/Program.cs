// Stand-in for Facebook's login dialog and Graph API, for trying and testing AllaNia where Facebook
// can't be reached: it plays the calls that the app makes, in memory. It is no part of the app.
using System.Collections.Concurrent;
using System.Net;
using FacebookGraph;

var app = WebApplication.CreateBuilder(args).Build();

var users = new ConcurrentDictionary<string, Account>();
var pages = new ConcurrentDictionary<string, Account>();
var pagesOfToken = new ConcurrentDictionary<string, Account[]>();
var codes = new ConcurrentDictionary<string, Account>();

string NewId() => Random.Shared.NextInt64(100_000_000_000, 999_999_999_999).ToString();
string NewToken() => Convert.ToHexString(Guid.NewGuid().ToByteArray());
IResult Error(string message) => Results.Json(new { error = new { message, type = "OAuthException", code = 190 } }, statusCode: 400);

app.MapGet("/{version}/dialog/oauth", (string redirect_uri, string? state, string? decision, string? name, string? pageNames) =>
{
    var back = $"{redirect_uri}?state={Uri.EscapeDataString(state ?? "")}";
    if (decision == "deny")
        return Results.Redirect(back + "&error=access_denied&error_description=" + Uri.EscapeDataString("Permissions error: the user denied the request."));

    if (decision == "allow" && !string.IsNullOrWhiteSpace(name))
    {
        var user = users.GetOrAdd(name.Trim(), key => new Account(NewId(), key, NewToken()));
        pagesOfToken[user.Token] = (pageNames ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(pageName => pages.GetOrAdd(user.Id + "/" + pageName, _ => new Account(NewId(), pageName, NewToken())))
            .ToArray();
        var code = NewToken();
        codes[code] = user;
        return Results.Redirect(back + "&code=" + code);
    }

    return Results.Content($"""
        <!DOCTYPE html><meta charset="utf-8"><title>Log in with Facebook</title>
        <form>
        <input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirect_uri)}">
        <input type="hidden" name="state" value="{WebUtility.HtmlEncode(state)}">
        <p>Name: <input name="name"></p>
        <p>Pages you manage (comma-separated): <input name="pageNames"></p>
        <button name="decision" value="allow">Allow</button> <button name="decision" value="deny">Deny</button>
        </form>
        """, "text/html");
});

app.MapGet("/{version}/oauth/access_token", (string code) => codes.TryRemove(code, out var user)
    ? Results.Json(new { access_token = user.Token, token_type = "bearer", expires_in = 5_184_000 })
    : Error("Invalid verification code format."));

app.MapGet("/{version}/me", (string access_token) => users.Values.FirstOrDefault(x => x.Token == access_token) is { } user
    ? Results.Json(new { id = user.Id, name = user.Name })
    : Error("Invalid OAuth access token."));

app.MapGet("/{version}/me/accounts", (string access_token) => pagesOfToken.TryGetValue(access_token, out var owned)
    ? Results.Json(new { data = owned.Select(x => new { id = x.Id, name = x.Name, access_token = x.Token }) })
    : Error("Invalid OAuth access token."));

app.Run();
