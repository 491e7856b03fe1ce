/*
 * Publishes due jobs in the background: each pass uses a fresh scope and context and keeps taking
 * the earliest due Pending job, saves it as Processing, posts it with its Page's token, then saves
 * Success, a delayed retry or Failed, logging each step. Text uses the feed edge, Photo uses
 * photos, and other types go as a three-call reel.
 */
using System.Text.Json;
using AllaNia.Data;
using AllaNia.Models;
using AllaNia.Options;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace AllaNia.Services;

public sealed class PublishWorker(IServiceScopeFactory scopeFactory, IHttpClientFactory httpClientFactory, IOptions<FacebookOptions> options) : BackgroundService
{
    /// <summary>
    /// Failures one and two reschedule the job; the third marks it Failed.
    /// </summary>
    private const int MaxTries = 3;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The do/while runs one pass at once, then one per three-second tick until stopping
        // cancels the wait.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        do
        {
            using var scope = scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Requeried after each job until none is due; a failed job moves at least a minute
            // ahead, and a Processing job is never taken again.
            while (await db.PublishJobs
                .Include(x => x.Content.Media)
                .Include(x => x.FacebookPage)
                .Where(x => x.Status == PublishStatus.Pending && x.ScheduledAtUtc <= DateTime.UtcNow)
                .OrderBy(x => x.ScheduledAtUtc)
                .FirstOrDefaultAsync(stoppingToken) is { } job)
            {
                await RunAsync(db, job, stoppingToken);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private async Task RunAsync(AppDbContext db, PublishJob job, CancellationToken cancellationToken)
    {
        // Saved before posting, so the status and start log show in the meantime.
        job.Status = PublishStatus.Processing;
        job.StartedAtUtc = DateTime.UtcNow;
        Log(db, job, $"Bắt đầu đăng lên Page {job.FacebookPage.Name}.");
        await db.SaveChangesAsync(cancellationToken);

        // Once shutdown is requested, exceptions pass through uncounted, and the job stays
        // Processing because the final save is skipped.
        try
        {
            var postId = await PublishAsync(job, cancellationToken);
            job.Status = PublishStatus.Success;
            job.FinishedAtUtc = DateTime.UtcNow;
            Log(db, job, $"Đăng thành công, ID trên Facebook: {postId}.");
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            job.RetryCount++;
            job.LastError = ex.Message;
            Log(db, job, $"Lần thử {job.RetryCount} thất bại: {ex.Message}");
            // The delay grows with the count: a first failure retries after 1 minute, a second
            // after 2.
            if (job.RetryCount < MaxTries)
                (job.Status, job.ScheduledAtUtc) = (PublishStatus.Pending, DateTime.UtcNow.AddMinutes(job.RetryCount));
            else
                (job.Status, job.FinishedAtUtc) = (PublishStatus.Failed, DateTime.UtcNow);
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    private async Task<string?> PublishAsync(PublishJob job, CancellationToken cancellationToken)
    {
        var http = httpClientFactory.CreateClient();
        var page = job.FacebookPage;
        var content = job.Content;
        var bytes = content.Media.Count > 0 ? await File.ReadAllBytesAsync(content.Media[0].FilePath, cancellationToken) : [];

        // Each form carries the Page token as access_token; a null value, such as a missing title,
        // goes as empty.
        async Task<JsonElement> PostAsync(string edge, params (string Name, string? Value)[] fields)
        {
            using var form = new MultipartFormDataContent { { new StringContent(page.AccessToken), "access_token" } };
            foreach (var (name, value) in fields)
                form.Add(new StringContent(value ?? ""), name);
            if (edge == "photos")
                form.Add(new ByteArrayContent(bytes), "source", content.Media[0].OriginalFileName);
            return await GraphApi.ReadAsync(http.PostAsync(options.Value.GraphUrl($"{page.FacebookPageId}/{edge}"), form, cancellationToken), cancellationToken);
        }

        if (content.Type == ContentType.Text)
            return (await PostAsync("feed", ("message", content.Caption))).GetProperty("id").GetString();
        if (content.Type == ContentType.Photo)
            return (await PostAsync("photos", ("caption", content.Caption))).GetProperty("id").GetString();

        var start = await PostAsync("video_reels", ("upload_phase", "start"));
        var videoId = start.GetProperty("video_id").GetString();
        using var upload = new HttpRequestMessage(HttpMethod.Post, start.GetProperty("upload_url").GetString()) { Content = new ByteArrayContent(bytes) };
        // The upload address wants the Page token in an OAuth header; offset 0 and file_size equal
        // to the length send all bytes at once, e.g. file_size 3 for three bytes.
        upload.Headers.Add("Authorization", "OAuth " + page.AccessToken);
        upload.Headers.Add("offset", "0");
        upload.Headers.Add("file_size", bytes.Length.ToString());
        await GraphApi.ReadAsync(http.SendAsync(upload, cancellationToken), cancellationToken);
        await PostAsync("video_reels", ("upload_phase", "finish"), ("video_id", videoId), ("video_state", "PUBLISHED"), ("description", content.Caption), ("title", content.Title));
        // The reel's id is the start step's video_id; the finish answer is only checked for
        // errors.
        return videoId;
    }

    /// <summary>
    /// Only adds the row; the caller's next SaveChangesAsync writes it.
    /// </summary>
    private static void Log(AppDbContext db, PublishJob job, string message) =>
        db.PublishLogs.Add(new PublishLog { PublishJobId = job.Id, CreatedAtUtc = DateTime.UtcNow, Message = message });
}
