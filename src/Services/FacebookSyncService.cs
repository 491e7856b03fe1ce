/*
 * Rereads an account's Pages from Graph me/accounts: all its stored Pages are marked inactive
 * first, then each listed one is updated or added and marked active, so an unlisted Page keeps its
 * row but inactive; one SaveChangesAsync writes it all.
 */
using AllaNia.Data;
using AllaNia.Models;
using AllaNia.Options;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace AllaNia.Services;

public sealed class FacebookSyncService(HttpClient http, AppDbContext db, IOptions<FacebookOptions> options)
{
    public async Task<int> SyncExistingAccountAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var account = await db.FacebookAccounts.SingleOrDefaultAsync(x => x.Id == accountId, cancellationToken)
            ?? throw new InvalidOperationException("Không tìm thấy tài khoản Facebook.");

        // A stored null token goes out as an empty string.
        return await SyncPagesAsync(account, account.AccessToken ?? "", cancellationToken);
    }

    public async Task<int> SyncPagesAsync(FacebookAccount account, string userAccessToken, CancellationToken cancellationToken)
    {
        // Written only by the SaveChangesAsync at the end, so a Graph error thrown before it saves
        // nothing from this call.
        account.AccessToken = userAccessToken;
        var url = QueryHelpers.AddQueryString(options.Value.GraphUrl("me/accounts?fields=id,name,access_token"), "access_token", userAccessToken);
        var listed = (await GraphApi.ReadAsync(http.GetAsync(url, cancellationToken), cancellationToken))
            .GetProperty("data").EnumerateArray().ToList();

        var pages = await db.FacebookPages.Where(x => x.FacebookAccountId == account.Id).ToListAsync(cancellationToken);
        pages.ForEach(x => x.IsActive = false);

        foreach (var item in listed)
        {
            var pageId = item.GetProperty("id").GetString()!;
            var page = pages.SingleOrDefault(x => x.FacebookPageId == pageId);
            if (page is null)
                db.FacebookPages.Add(page = new FacebookPage { FacebookAccountId = account.Id, FacebookPageId = pageId });

            page.Name = item.GetProperty("name").GetString()!;
            page.AccessToken = item.GetProperty("access_token").GetString()!;
            page.IsActive = true;
        }

        await db.SaveChangesAsync(cancellationToken);
        // Counts the listed Pages, not new rows: a reconnect that lists one of two stored Pages
        // returns 1.
        return listed.Count;
    }
}
