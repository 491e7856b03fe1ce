// Stand-in for Facebook's login dialog and Graph API, for trying and testing AllaNia where Facebook
// can't be reached: it plays the calls that the app makes, in memory. It is no part of the app.
using System.Collections.Concurrent;
using System.Net;
using FacebookGraph;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
var published = new ConcurrentDictionary<string, (string? Caption, byte[] Bytes)>();
builder.Services.AddSingleton(published);
var app = builder.Build();

var users = new ConcurrentDictionary<string, Account>();
var pages = new ConcurrentDictionary<string, Account>();
var pagesOfToken = new ConcurrentDictionary<string, Account[]>();
var codes = new ConcurrentDictionary<string, Account>();
var reels = new ConcurrentDictionary<string, (Account Page, byte[]? Bytes)>();

string NewId() => Random.Shared.NextInt64(100_000_000_000, 999_999_999_999).ToString();
string NewToken() => Guid.NewGuid().ToString("N");
async Task<byte[]> BytesOf(Stream stream)
{
    using var buffer = new MemoryStream();
    await stream.CopyToAsync(buffer);
    return buffer.ToArray();
}

IResult Error(string message) => Results.Json(new { error = new { message } }, statusCode: 400);

// Unlike Facebook's dialog, this one ignores client_id and scope, asks only for a name and Page
// names, and with a decision value redirects back at once.
app.MapGet("/{version}/dialog/oauth", (string redirect_uri, string? state, string? decision, string? name, string? pageNames) =>
{
    var back = $"{redirect_uri}?state={Uri.EscapeDataString(state ?? "")}";
    if (decision == "deny")
        return Results.Redirect(back + "&error=access_denied&error_description=" + Uri.EscapeDataString("Permissions error"));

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

// Only the code is checked here, while Facebook also checks client_id, client_secret and
// redirect_uri; expires_in is a fixed value.
app.MapGet("/{version}/oauth/access_token", (string code) => codes.TryRemove(code, out var user)
    ? Results.Json(new { access_token = user.Token, expires_in = 5_184_000 })
    : Error("Invalid verification code format."));

// The fields query is ignored here and id and name always come back, unlike Graph, which returns
// the fields asked for.
app.MapGet("/{version}/me", (string access_token) => users.Values.FirstOrDefault(x => x.Token == access_token) is { } user
    ? Results.Json(new { id = user.Id, name = user.Name })
    : Error("Invalid OAuth access token."));

app.MapGet("/{version}/me/accounts", (string access_token) => pagesOfToken.TryGetValue(access_token, out var owned)
    ? Results.Json(new { data = owned.Select(x => new { id = x.Id, name = x.Name, access_token = x.Token }) })
    : Error("Invalid OAuth access token."));

IResult Publish(string id, Account page, string kind, string? caption, byte[] bytes)
{
    published[id] = (caption, bytes);
    Console.WriteLine($"Published {kind} on Page {page.Name}: \"{caption}\" ({bytes.Length} bytes)");
    return Results.Json(new { id });
}

app.MapPost("/{version}/{pageId}/{edge}", async (string pageId, string edge, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (pages.Values.FirstOrDefault(x => x.Id == pageId && x.Token == form["access_token"]) is not { } page)
        return Error("Invalid OAuth access token.");

    if (edge == "feed")
        return Publish($"{page.Id}_{NewId()}", page, "text", form["message"], []);

    if (edge == "photos" && form.Files["source"] is { } photo)
        return Publish($"{page.Id}_{NewId()}", page, "photo", form["caption"], await BytesOf(photo.OpenReadStream()));

    if (edge == "video_reels" && form["upload_phase"] == "start")
    {
        var videoId = NewId();
        reels[videoId] = (page, null);
        return Results.Json(new { video_id = videoId, upload_url = $"{request.Scheme}://{request.Host}/upload/{videoId}" });
    }

    if (edge == "video_reels" && form["upload_phase"] == "finish" && reels.TryRemove(form["video_id"].ToString(), out var reel) && reel.Page == page && reel.Bytes is { } bytes)
        return Publish(form["video_id"]!, page, "reel", form["description"], bytes);

    return Error("Unsupported request or missing parameter.");
});

// The offset header is ignored, so the body must be the whole file, unlike Facebook's resumable
// upload.
app.MapPost("/upload/{videoId}", async (string videoId, HttpRequest request) =>
{
    var bytes = await BytesOf(request.Body);
    if (!reels.TryGetValue(videoId, out var reel) || request.Headers.Authorization != "OAuth " + reel.Page.Token)
        return Error("Invalid OAuth access token.");
    if (request.Headers["file_size"] != bytes.Length.ToString())
        return Error("The uploaded bytes do not match file_size.");

    reels[videoId] = (reel.Page, bytes);
    return Results.Json(new { success = true });
});

app.Run();
