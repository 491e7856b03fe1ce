/*
 * Runs a Facebook OAuth login flow. Connect stores a random state in session and redirects to the
 * login URL built by the OAuth service. Callback checks that state, exchanges the code for a token
 * and reads the profile. It then inserts or updates the matching FacebookAccount and syncs its
 * pages. Both actions get the redirect URI from BuildCallbackUrl, so the code exchange sends the
 * same URI as the login request. Every outcome ends by redirecting to the Facebook Index with a
 * TempData message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using AllaNia.Data;
using AllaNia.Models;
using AllaNia.Options;
using AllaNia.Services;

namespace AllaNia.Controllers;

[Route("auth/facebook")]
public sealed class FacebookAuthController : Controller
{
    /// <summary>
    /// Session key shared by Connect and Callback, so Callback can compare the returned state with
    /// the one this session started.
    /// </summary>
    private const string StateSessionKey = "FacebookOAuthState";
    private readonly FacebookOAuthService oauth;
    private readonly FacebookSyncService sync;
    private readonly AppDbContext db;
    private readonly IOptions<FacebookOptions> options;
    private readonly ILogger<FacebookAuthController> logger;

    public FacebookAuthController(FacebookOAuthService oauth, FacebookSyncService sync, AppDbContext db, IOptions<FacebookOptions> options, ILogger<FacebookAuthController> logger)
    {
        this.oauth = oauth;
        this.sync = sync;
        this.db = db;
        this.options = options;
        this.logger = logger;
    }

    [HttpGet("connect")]
    public IActionResult Connect()
    {
        // Without a usable AppId no login URL can be built, so the user is sent back to the
        // Facebook page instead.
        if (string.IsNullOrWhiteSpace(options.Value.AppId) || options.Value.AppId == "YOUR_META_APP_ID")
        {
            return RedirectToAction("Index", "Facebook");
        }

        // 32 random bytes become a 64-character uppercase hex string.
        var state = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        HttpContext.Session.SetString(StateSessionKey, state);
        var redirectUri = BuildCallbackUrl();
        return Redirect(oauth.BuildLoginUrl(redirectUri, state));
    }

    [HttpGet("callback")]
    public async Task<IActionResult> Callback([FromQuery] string? code, [FromQuery] string? state, [FromQuery] string? error, [FromQuery(Name = "error_description")] string? errorDescription, CancellationToken cancellationToken)
    {
        // Provider errors return before the state is read or removed, so in that case the stored
        // state stays in session.
        if (!string.IsNullOrWhiteSpace(error))
        {
            TempData["FacebookError"] = "Facebook từ chối kết nối: " + (errorDescription ?? error);
            return RedirectToAction("Index", "Facebook");
        }

        var expectedState = HttpContext.Session.GetString(StateSessionKey);
        // Removing the state before comparing makes each value usable for one callback only, even
        // when the check below fails.
        HttpContext.Session.Remove(StateSessionKey);
        // FixedTimeEquals compares the bytes in time independent of where they differ. It returns
        // false when the lengths differ.
        if (string.IsNullOrWhiteSpace(state) || string.IsNullOrWhiteSpace(expectedState) ||
            !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(state),
                System.Text.Encoding.UTF8.GetBytes(expectedState)))
        {
            TempData["FacebookError"] = "OAuth state không hợp lệ. Vui lòng thử lại.";
            return RedirectToAction("Index", "Facebook");
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            TempData["FacebookError"] = "Facebook không trả về authorization code.";
            return RedirectToAction("Index", "Facebook");
        }

        try
        {
            var redirectUri = BuildCallbackUrl();
            var token = await oauth.ExchangeCodeAsync(code, redirectUri, cancellationToken);
            var profile = await oauth.GetMeAsync(token.AccessToken, cancellationToken);

            // Accounts are matched on FacebookUserId. If more than one row matches,
            // SingleOrDefaultAsync throws and the catch below reports the failure.
            var account = await db.FacebookAccounts.SingleOrDefaultAsync(x => x.FacebookUserId == profile.Id, cancellationToken);
            if (account == null)
            {
                account = new FacebookAccount { FacebookUserId = profile.Id, DisplayName = profile.Name };
                db.FacebookAccounts.Add(account);
            }
            else
            {
                account.DisplayName = profile.Name;
            }

            // For example, ExpiresInSeconds of 3600 stores an expiry one hour from now. A missing
            // value clears any earlier expiry.
            account.TokenExpiresAtUtc = token.ExpiresInSeconds.HasValue
                ? DateTime.UtcNow.AddSeconds(token.ExpiresInSeconds.Value)
                : null;
            // The account is saved before the page sync, so it stays stored even if the sync then
            // throws.
            await db.SaveChangesAsync(cancellationToken);

            var pageCount = await sync.SyncPagesAsync(account, token.AccessToken, cancellationToken);
            TempData["FacebookSuccess"] = $"Đã kết nối Facebook: {profile.Name}. Đồng bộ {pageCount} Page.";
            return RedirectToAction("Index", "Facebook");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Facebook OAuth callback failed.");
            TempData["FacebookError"] = "Kết nối Facebook thất bại: " + ex.Message;
            return RedirectToAction("Index", "Facebook");
        }
    }

    private string BuildCallbackUrl()
    {
        // Built from the current request's scheme and host plus the configured path. It matches
        // between Connect and Callback only when both requests arrive on the same scheme and host.
        return $"{Request.Scheme}://{Request.Host}{options.Value.OAuthCallbackPath}";
    }
}
