/*
 * Lets a user create posts for one or more active Facebook pages, then list, retry, cancel and
 * inspect the resulting publish jobs. The Create POST gathers all validation errors in ModelState,
 * and redisplays the form with the active pages when any error exists. Otherwise it saves an
 * optional upload under a GUID name and adds one Pending PublishJob per selected page, all sharing
 * one UTC schedule time. Each action saves through the injected AppDbContext with a single
 * SaveChangesAsync call. Outcomes reach the Index view through the TempData keys PostSuccess and
 * PostError.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using AllaNia.Data;
using AllaNia.Models;
using AllaNia.Options;
using Microsoft.Extensions.Options;

namespace AllaNia.Controllers;

[Route("posts")]
public sealed class PostsController(
    AppDbContext db,
    IWebHostEnvironment environment,
    IOptions<StorageOptions> storageOptions) : Controller
{
    /// <summary>
    /// Renders the form with the active pages, ordered by name, as its model.
    /// </summary>
    [HttpGet("create")]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        return View(await GetPagesAsync(cancellationToken));
    }

    [HttpPost("create")]
    [ValidateAntiForgeryToken]
    [RequestSizeLimit(1024L * 1024L * 1024L)]
    public async Task<IActionResult> Create(
        [FromForm] string caption,
        [FromForm] string type,
        [FromForm] string scheduleMode,
        [FromForm] DateTime? scheduledLocal,
        [FromForm] string? title,
        [FromForm] Guid[] pageIds,
        IFormFile? media,
        CancellationToken cancellationToken)
    {
        // Turns a null array into an empty one so the checks and the page query below can use it
        // directly.
        pageIds ??= [];

        if (pageIds.Length == 0)
        {
            // The empty key attaches this error to the whole form rather than to one field.
            ModelState.AddModelError("", "Bạn phải chọn ít nhất một Page.");
        }

        if (string.IsNullOrWhiteSpace(caption))
        {
            ModelState.AddModelError(nameof(caption), "Nội dung không được để trống.");
        }

        // Parsing ignores case, so "reel" and "Reel" both give Reel.
        if (!Enum.TryParse<ContentType>(type, ignoreCase: true, out var contentType))
        {
            ModelState.AddModelError(nameof(type), "Loại nội dung không hợp lệ.");
            // Falling back to Text keeps the media checks below from adding errors for an unknown
            // type.
            contentType = ContentType.Text;
        }

        if (contentType == ContentType.Photo && media is null)
            ModelState.AddModelError(nameof(media), "Bạn cần chọn ảnh.");

        if (contentType == ContentType.Reel && media is null)
            ModelState.AddModelError(nameof(media), "Bạn cần chọn video Reel.");

        // The file-type checks run only when a file exists, so a missing file reports just one
        // error.
        if (contentType == ContentType.Photo && media is not null && !IsImage(media.ContentType, media.FileName))
            ModelState.AddModelError(nameof(media), "File ảnh không hợp lệ. Chỉ hỗ trợ JPG, PNG hoặc WebP.");

        if (contentType == ContentType.Reel && media is not null && !IsVideo(media.ContentType, media.FileName))
            ModelState.AddModelError(nameof(media), "File Reel không hợp lệ. Hãy dùng video MP4.");

        DateTime scheduledAtUtc;
        // Any value other than "schedule" (in any letter case) means publish now.
        if (string.Equals(scheduleMode, "schedule", StringComparison.OrdinalIgnoreCase))
        {
            if (!scheduledLocal.HasValue)
            {
                ModelState.AddModelError(nameof(scheduledLocal), "Bạn chưa chọn thời gian lên lịch.");
                // This value only satisfies definite assignment; the model error stops it from
                // being saved.
                scheduledAtUtc = DateTime.UtcNow;
            }
            else
            {
                scheduledAtUtc = ConvertVietnamTimeToUtc(scheduledLocal.Value);
                // The time must be more than 5 seconds ahead; for example, 14:30 Vietnam time
                // becomes 07:30 UTC.
                if (scheduledAtUtc <= DateTime.UtcNow.AddSeconds(5))
                {
                    ModelState.AddModelError(nameof(scheduledLocal), "Thời gian lên lịch phải lớn hơn thời gian hiện tại.");
                }
            }
        }
        else
        {
            scheduledAtUtc = DateTime.UtcNow;
        }

        if (!ModelState.IsValid)
        {
            // Names the view explicitly and reloads the page list, because the POST has no page
            // list of its own.
            return View("Create", await GetPagesAsync(cancellationToken));
        }

        var selectedPages = await db.FacebookPages
            .Where(x => x.IsActive && pageIds.Contains(x.Id))
            .ToListAsync(cancellationToken);

        // Comparing against the distinct count lets duplicate IDs pass; for [A, A, B] with B
        // inactive, 1 ≠ 2 gives 400.
        if (selectedPages.Count != pageIds.Distinct().Count())
            return BadRequest("Có Page không hợp lệ hoặc đã bị vô hiệu hóa.");

        var content = new Content
        {
            Type = contentType,
            Caption = caption.Trim(),
            Title = string.IsNullOrWhiteSpace(title) ? null : title.Trim(),
        };

        // The media and jobs below hang off this entity's collections, so all are inserted in the
        // same save.
        db.Contents.Add(content);

        if (media is not null)
        {
            var mediaRoot = Path.Combine(environment.ContentRootPath, storageOptions.Value.RootPath);
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(mediaRoot);

            var extension = Path.GetExtension(media.FileName).ToLowerInvariant();
            // The path uses 32 hex digits plus the lower-cased original extension, so "Clip.MP4"
            // becomes something like "<hex>.mp4". The client's name never reaches the path.
            var safeFileName = $"{Guid.NewGuid():N}{extension}";
            var filePath = Path.Combine(mediaRoot, safeFileName);

            // The stream is disposed at the end of the if block, so the file is complete before
            // the database save.
            await using var stream = System.IO.File.Create(filePath);
            await media.CopyToAsync(stream, cancellationToken);

            content.Media.Add(new ContentMedia
            {
                FilePath = filePath,
                OriginalFileName = Path.GetFileName(media.FileName),
                ContentType = media.ContentType ?? "application/octet-stream",
                SizeBytes = media.Length,
            });
        }

        foreach (var selectedPage in selectedPages)
        {
            // Each page gets its own Pending job with the same scheduled time.
            content.PublishJobs.Add(new PublishJob
            {
                FacebookPageId = selectedPage.Id,
                ScheduledAtUtc = scheduledAtUtc,
                Status = PublishStatus.Pending,
            });
        }

        await db.SaveChangesAsync(cancellationToken);

        // The page count comes from the pages actually found, not from the raw IDs.
        TempData["PostSuccess"] = scheduleMode.Equals("schedule", StringComparison.OrdinalIgnoreCase)
            ? $"Đã lên lịch cho {selectedPages.Count} Page."
            : $"Đã tạo Job đăng bài cho {selectedPages.Count} Page.";

        // Redirecting after the POST lets the TempData message show on the job list.
        return RedirectToAction(nameof(Index));
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Loads only the 200 jobs with the latest schedule times, together with their content,
        // media and page.
        var jobs = await db.PublishJobs
            .Include(x => x.Content)
                .ThenInclude(x => x.Media)
            .Include(x => x.FacebookPage)
            .OrderByDescending(x => x.ScheduledAtUtc)
            .Take(200)
            .ToListAsync(cancellationToken);

        // These counts cover only the loaded 200 jobs, and Cancelled jobs are not counted.
        ViewBag.Pending = jobs.Count(x => x.Status == PublishStatus.Pending);
        ViewBag.Processing = jobs.Count(x => x.Status == PublishStatus.Processing);
        ViewBag.Success = jobs.Count(x => x.Status == PublishStatus.Success);
        ViewBag.Failed = jobs.Count(x => x.Status == PublishStatus.Failed);

        return View(jobs);
    }

    /// <summary>
    /// Any job, whatever its status, can be put back in the queue to run now.
    /// </summary>
    [HttpPost("retry/{jobId:guid}")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Retry(Guid jobId, CancellationToken cancellationToken)
    {
        var job = await db.PublishJobs.SingleOrDefaultAsync(x => x.Id == jobId, cancellationToken);

        if (job is null)
            return NotFound();

        job.Status = PublishStatus.Pending;
        // Clearing the retry count, error and timestamps makes the job look freshly created.
        job.RetryCount = 0;
        job.LastError = null;
        job.ScheduledAtUtc = DateTime.UtcNow;
        job.StartedAtUtc = null;
        job.FinishedAtUtc = null;

        await db.SaveChangesAsync(cancellationToken);

        TempData["PostSuccess"] = "Đã đưa Job trở lại hàng đợi.";

        return RedirectToAction(nameof(Index));
    }

    [HttpPost("cancel/{jobId:guid}")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(Guid jobId, CancellationToken cancellationToken)
    {
        var job = await db.PublishJobs.SingleOrDefaultAsync(x => x.Id == jobId, cancellationToken);

        if (job is null)
            return NotFound();

        // Refuses to cancel a job that is being processed; jobs in every other status can be
        // marked Cancelled.
        if (job.Status == PublishStatus.Processing)
        {
            TempData["PostError"] = "Job đang được xử lý, không thể hủy lúc này.";
            return RedirectToAction(nameof(Index));
        }

        job.Status = PublishStatus.Cancelled;

        await db.SaveChangesAsync(cancellationToken);

        TempData["PostSuccess"] = "Đã hủy Job.";

        return RedirectToAction(nameof(Index));
    }

    [HttpGet("details/{jobId:guid}")]
    public async Task<IActionResult> Details(Guid jobId, CancellationToken cancellationToken)
    {
        var job = await db.PublishJobs
            .Include(x => x.Content)
                .ThenInclude(x => x.Media)
            .Include(x => x.FacebookPage)
            .SingleOrDefaultAsync(x => x.Id == jobId, cancellationToken);

        if (job is null)
            return NotFound();

        // The job's logs are passed to the view newest first through ViewBag.
        var logs = await db.PublishLogs
            .Where(x => x.PublishJobId == jobId)
            .OrderByDescending(x => x.CreatedAtUtc)
            .ToListAsync(cancellationToken);

        ViewBag.Logs = logs;

        return View(job);
    }

    /// <summary>
    /// Lists only active pages, ordered by name, for the create form.
    /// </summary>
    private Task<List<FacebookPage>> GetPagesAsync(CancellationToken cancellationToken)
    {
        return db.FacebookPages
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);
    }

    private static DateTime ConvertVietnamTimeToUtc(DateTime value)
    {
        // Windows uses its own time zone ID, while other systems use the IANA ID for the same
        // UTC+7 zone.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(
            OperatingSystem.IsWindows() ? "SE Asia Standard Time" : "Asia/Ho_Chi_Minh");

        // Marking the value Unspecified makes it be read as Vietnam local time; ConvertTimeToUtc
        // throws when a Local or Utc kind does not match the zone.
        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), timeZone);
    }

    private static bool IsImage(string contentType, string fileName)
    {
        // A file counts as an image only if its extension is jpg, jpeg, png or webp and its
        // content type is blank or starts with "image/". For example, "a.PNG" with "image/png"
        // passes, but "a.gif" fails.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();

        return extension is ".jpg" or ".jpeg" or ".png" or ".webp" &&
               (string.IsNullOrWhiteSpace(contentType) ||
                contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsVideo(string contentType, string fileName)
    {
        // Only ".mp4" is accepted, with a blank content type or one starting with "video/".
        var extension = Path.GetExtension(fileName).ToLowerInvariant();

        return extension == ".mp4" &&
               (string.IsNullOrWhiteSpace(contentType) ||
                contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase));
    }
}
