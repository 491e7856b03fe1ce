/*
 * End-to-end tests driving the app over HTTP against the in-memory Facebook stub: connecting and
 * resyncing Pages, refused logins, form checks and scheduling, publishing each content type, and
 * the retry, failure and cancel paths. Some tests write to the database directly for states the UI
 * can't reach quickly.
 */
using System.Collections.Concurrent;
using System.Net;
using AllaNia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AllaNia.Tests;

public sealed class AppTests : AppTest
{
    [Fact]
    public async Task Connect_SavesAccountAndPages_AndAReconnectDropsAnUnlistedPage()
    {
        var html = await ConnectAsync("decision=allow&name=An&pageNames=Quán An,Shop An");

        Assert.Contains("Đã kết nối Facebook: An. Đồng bộ 2 Page.", html);
        Assert.Contains("Shop An (ID", html);
        // Reconnecting with only the first Page makes the sync mark the other inactive while
        // keeping its row.
        await ConnectAsync("decision=allow&name=An&pageNames=Quán An");

        // The stub's expires_in of 5,184,000 seconds is 60 days, so the expiry lies beyond 50
        // days.
        Assert.True(Db(db => db.FacebookAccounts.Single()).TokenExpiresAtUtc > DateTime.UtcNow.AddDays(50));
        Assert.Equal([("Quán An", true), ("Shop An", false)], Db(db => db.FacebookPages.OrderBy(x => x.Name).Select(x => ValueTuple.Create(x.Name, x.IsActive)).ToList()));
    }

    [Fact]
    public async Task Callback_ShowsADenial_AndRefusesABadState()
    {
        Assert.Contains("Facebook từ chối kết nối: Permissions error", await ConnectAsync("decision=deny"));
        // Starts a real login first, so the callback has a state for wrong to mismatch.
        await Client.GetAsync("/auth/facebook/connect");
        Assert.Contains("OAuth state không hợp lệ", await ReadAsync(await Client.GetAsync("/auth/facebook/callback?code=abc&state=wrong")));
    }

    [Fact]
    public async Task Sync_RereadsPages_AndReportsAnUnknownAccount()
    {
        await PageAsync();

        Assert.Contains("Đã đồng bộ 1 Page.", await ReadAsync(await PostAsync($"/facebook/sync/{Db(db => db.FacebookAccounts.Single().Id)}")));
        Assert.Contains("Đồng bộ thất bại: Không tìm thấy tài khoản Facebook.", await ReadAsync(await PostAsync($"/facebook/sync/{Guid.NewGuid()}")));
    }

    [Fact]
    public async Task Create_SchedulesAPhotoAtVietnamTime_AndSavesItsFile()
    {
        var pageId = await PageAsync();

        // 09:00 local two days ahead is expected as 02:00 UTC that day, the local time read at
        // UTC+7; the upper-case extension must be accepted.
        Assert.Contains("Đã lên lịch cho 1 Page.", await ReadAsync(await CreatePostAsync(pageId, "Photo", "Ảnh", Later, "a.JPG")));

        var job = Db(db => db.PublishJobs.Include(x => x.Content.Media).Single());
        Assert.Equal((pageId, PublishStatus.Pending, DateTime.Parse(Later[..10]).AddHours(2)), (job.FacebookPageId, job.Status, job.ScheduledAtUtc));
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(Assert.Single(job.Content.Media).FilePath));
    }

    [Fact]
    public async Task Create_ReturnsTheFormWithItsErrors_AndRejectsAnUnknownPage()
    {
        await PageAsync();

        // No Page, a blank caption and no photo give all three errors at once, with the Page
        // options still rendered.
        var html = await ReadAsync(await CreatePostAsync(null, "Photo", " ", null));

        Assert.Contains("Bạn phải chọn ít nhất một Page.", html);
        Assert.Contains("Nội dung không được để trống.", html);
        Assert.Contains("Bạn cần chọn ảnh.", html);
        Assert.Contains("> Trang An", html);
        // A Page id not in the database gives 400, and neither request stores a content.
        Assert.Equal(HttpStatusCode.BadRequest, (await CreatePostAsync(Guid.NewGuid(), "Text", "Bài", null)).StatusCode);
        Assert.False(Db(db => db.Contents.Any()));
    }

    [Theory]
    [InlineData("Text", null)]
    [InlineData("Photo", "a.png")]
    [InlineData("Reel", "a.mp4")]
    public async Task APostCreatedNow_ReachesItsPage_AndItsDetailsShowTheLogsNewestFirst(string type, string? fileName)
    {
        // One run per content type; only Text uploads no file, and the job is created to go now.
        await CreatePostAsync(await PageAsync(), type, "Chào", null, fileName);

        var job = await WaitAsync("Chào", x => x.Status == PublishStatus.Success);
        var (id, (caption, bytes)) = Stub.Services.GetRequiredService<ConcurrentDictionary<string, (string?, byte[])>>().Single();
        Assert.Equal("Chào", caption);
        Assert.Equal(fileName is null ? [] : new byte[] { 1, 2, 3 }, bytes);
        var html = await ReadAsync(await Client.GetAsync($"/posts/details/{job.Id}"));
        // The success log, with the stub's post id, must come before the start log, so logs show
        // newest first.
        Assert.Matches($"Page: Trang An(.|\n)*: Đăng thành công, ID trên Facebook: {id}(.|\n)*: Bắt đầu", html);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/posts/details/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task ARefusedToken_CountsATry_AndTheThirdTryEndsFailed()
    {
        var pageId = await PageAsync();
        // A token the stub doesn't know, so every publish answers with its invalid token error.
        Db(db => db.FacebookPages.ExecuteUpdate(s => s.SetProperty(x => x.AccessToken, "sai")));
        await CreatePostAsync(pageId, "Text", "Bài", null);

        var job = await WaitAsync("Bài", x => x.RetryCount == 1);
        // After one failure the job is Pending again, rescheduled a minute ahead, with the stub's
        // message kept.
        Assert.Equal((PublishStatus.Pending, "Invalid OAuth access token."), (job.Status, job.LastError));
        Assert.Contains(Db(db => db.PublishLogs.ToList()), x => x.Message == "Lần thử 1 thất bại: Invalid OAuth access token.");

        // Makes the job due now and at its last try: the next failure lifts RetryCount from 2 to
        // 3, which reaches MaxTries and ends Failed.
        Db(db => db.PublishJobs.ExecuteUpdate(s => s.SetProperty(x => x.ScheduledAtUtc, DateTime.UtcNow).SetProperty(x => x.RetryCount, 2)));
        job = await WaitAsync("Bài", x => x.Status == PublishStatus.Failed);
        Assert.Equal((PublishStatus.Failed, 3), (job.Status, job.RetryCount));
    }

    [Fact]
    public async Task Retry_PublishesAFailedJobAgain()
    {
        await CreatePostAsync(await PageAsync(), "Text", "Bài", Later);
        // Scheduled for later so the worker leaves it alone, then forced into the state of a job
        // with every try used.
        Db(db => db.PublishJobs.ExecuteUpdate(s => s.SetProperty(x => x.Status, PublishStatus.Failed).SetProperty(x => x.RetryCount, 3).SetProperty(x => x.LastError, "Lỗi")));

        Assert.Contains("Đã đưa Job trở lại hàng đợi.", await ReadAsync(await PostAsync($"/posts/retry/{Job("Bài").Id}")));

        var job = await WaitAsync("Bài", x => x.Status == PublishStatus.Success);
        // Retrying must also reset the count and clear the error, not just the status.
        Assert.Equal((PublishStatus.Success, 0, null), (job.Status, job.RetryCount, job.LastError));
    }

    [Fact]
    public async Task Cancel_StopsAJobForGood_ButNotOneBeingProcessed_AndTheListCountsTheRest()
    {
        var pageId = await PageAsync();
        await CreatePostAsync(pageId, "Text", "Hủy", Later);
        await CreatePostAsync(pageId, "Text", "Chạy", Later);
        Db(db => db.PublishJobs.Where(x => x.Content.Caption == "Chạy").ExecuteUpdate(s => s.SetProperty(x => x.Status, PublishStatus.Processing)));

        Assert.Contains("Đã hủy Job.", await ReadAsync(await PostAsync($"/posts/cancel/{Job("Hủy").Id}")));
        Assert.Contains("Job đang được xử lý", await ReadAsync(await PostAsync($"/posts/cancel/{Job("Chạy").Id}")));
        // Makes both other jobs due; the worker takes only Pending jobs in schedule order, so the
        // new post succeeding shows neither of them was taken.
        Db(db => db.PublishJobs.ExecuteUpdate(s => s.SetProperty(x => x.ScheduledAtUtc, DateTime.UtcNow.AddMinutes(-1))));
        await CreatePostAsync(pageId, "Text", "Đăng", null);

        await WaitAsync("Đăng", x => x.Status == PublishStatus.Success);
        Assert.Equal((PublishStatus.Cancelled, PublishStatus.Processing), (Job("Hủy").Status, Job("Chạy").Status));
        var html = await ReadAsync(await Client.GetAsync("/posts"));
        // The cancelled job counts nowhere yet stays listed; the forced job counts as processing.
        Assert.Contains("Chờ: 0 | Đang xử lý: 1 | Thành công: 1 | Thất bại: 0", html);
        Assert.Contains("<td>Hủy</td>", html);
    }
}
