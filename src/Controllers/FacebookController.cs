/*
 * Lists active Facebook pages with their owning accounts and lets the user re-sync one account's
 * pages. Sync delegates to the sync service, stores the outcome in TempData and redirects to
 * Index, where the view can show it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using AllaNia.Data;
using AllaNia.Services;

namespace AllaNia.Controllers;

[Route("facebook")]
public sealed class FacebookController : Controller
{
    private readonly AppDbContext db;
    private readonly FacebookSyncService sync;

    public FacebookController(AppDbContext db, FacebookSyncService sync)
    {
        this.db = db;
        this.sync = sync;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Only active pages are listed, ordered by name, with FacebookAccount loaded so the view
        // can show each page's owner.
        var pages = await db.FacebookPages.Include(x => x.FacebookAccount).Where(x => x.IsActive).OrderBy(x => x.Name).ToListAsync(cancellationToken);

        var accounts = await db.FacebookAccounts
            .OrderBy(x => x.DisplayName)
            .ToListAsync(cancellationToken);

        // The accounts list goes in ViewBag because the view model is the page list.
        ViewBag.Accounts = accounts;
        return View(pages);
    }

    [HttpGet("pages")]
    public IActionResult Pages() => RedirectToAction(nameof(Index));

    /// <summary>
    /// The guid constraint keeps non-GUID ids from matching this route, and the post needs a valid
    /// anti-forgery token.
    /// </summary>
    [HttpPost("sync/{accountId:guid}")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Sync(Guid accountId, CancellationToken cancellationToken)
    {
        try
        {
            var count = await sync.SyncExistingAccountAsync(accountId, cancellationToken);
            TempData["FacebookSuccess"] = $"Đã đồng bộ {count} Page.";
        }
        catch (Exception ex)
        {
            TempData["FacebookError"] = "Đồng bộ thất bại: " + ex.Message;
        }

        return RedirectToAction(nameof(Index));
    }
}
