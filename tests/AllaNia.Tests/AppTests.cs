using System.Net;
using AllaNia.Models;
using Microsoft.EntityFrameworkCore;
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
        await ConnectAsync("decision=allow&name=An&pageNames=Quán An");

        var account = Db(db => db.FacebookAccounts.Single());
        Assert.True(account.TokenExpiresAtUtc > DateTime.UtcNow.AddDays(50));
        Assert.Equal([("Quán An", true), ("Shop An", false)], Db(db => db.FacebookPages.OrderBy(x => x.Name).Select(x => ValueTuple.Create(x.Name, x.IsActive)).ToList()));
    }

    [Fact]
    public async Task Callback_ShowsADenial_AndRefusesABadState()
    {
        Assert.Contains("Facebook từ chối kết nối: Permissions error", await ConnectAsync("decision=deny"));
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

        Assert.Contains("Đã lên lịch cho 1 Page.", await ReadAsync(await CreatePostAsync(pageId, "Photo", "Ảnh", Later, "a.JPG")));

        var job = Db(db => db.PublishJobs.Include(x => x.Content.Media).Single());
        Assert.Equal((pageId, PublishStatus.Pending, DateTime.Parse(Later[..10]).AddHours(2)), (job.FacebookPageId, job.Status, job.ScheduledAtUtc));
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(Assert.Single(job.Content.Media).FilePath));
    }

    [Fact]
    public async Task Create_ReturnsTheFormWithItsErrors_AndRejectsAnUnknownPage()
    {
        await PageAsync();

        var html = await ReadAsync(await CreatePostAsync(null, "Photo", " ", null));

        Assert.Contains("Bạn phải chọn ít nhất một Page.", html);
        Assert.Contains("Nội dung không được để trống.", html);
        Assert.Contains("Bạn cần chọn ảnh.", html);
        Assert.Contains("> Trang An", html);
        Assert.Equal(HttpStatusCode.BadRequest, (await CreatePostAsync(Guid.NewGuid(), "Text", "Bài", null)).StatusCode);
        Assert.False(Db(db => db.Contents.Any()));
    }

    [Fact]
    public async Task Index_ListsJobsWithTheirCounts()
    {
        var pageId = await PageAsync();
        await CreatePostAsync(pageId, "Text", "Bài một", Later);
        await CreatePostAsync(pageId, "Text", "Bài hai", Later);
        Db(db => db.PublishJobs.Where(x => x.Content.Caption == "Bài hai").ExecuteUpdate(s => s.SetProperty(x => x.Status, PublishStatus.Failed)));

        var html = await ReadAsync(await Client.GetAsync("/posts"));

        Assert.Contains("Chờ: 1 | Đang xử lý: 0 | Thành công: 0 | Thất bại: 1", html);
        Assert.Contains("<td>Bài hai</td>", html);
    }

    [Fact]
    public async Task Retry_QueuesAFailedJobAgainFromScratch()
    {
        await CreatePostAsync(await PageAsync(), "Text", "Bài", Later);
        Db(db => db.PublishJobs.ExecuteUpdate(s => s.SetProperty(x => x.Status, PublishStatus.Failed).SetProperty(x => x.RetryCount, 3)));

        Assert.Contains("Đã đưa Job trở lại hàng đợi.", await ReadAsync(await PostAsync($"/posts/retry/{Job("Bài").Id}")));

        var job = Job("Bài");
        Assert.Equal((PublishStatus.Pending, 0), (job.Status, job.RetryCount));
        Assert.True(job.ScheduledAtUtc <= DateTime.UtcNow);
    }

    [Fact]
    public async Task Cancel_CancelsAJob_ButNotOneBeingProcessed()
    {
        var pageId = await PageAsync();
        await CreatePostAsync(pageId, "Text", "Hủy", Later);
        await CreatePostAsync(pageId, "Text", "Chạy", Later);
        Db(db => db.PublishJobs.Where(x => x.Content.Caption == "Chạy").ExecuteUpdate(s => s.SetProperty(x => x.Status, PublishStatus.Processing)));

        Assert.Contains("Đã hủy Job.", await ReadAsync(await PostAsync($"/posts/cancel/{Job("Hủy").Id}")));
        Assert.Contains("Job đang được xử lý", await ReadAsync(await PostAsync($"/posts/cancel/{Job("Chạy").Id}")));
        Assert.Equal((PublishStatus.Cancelled, PublishStatus.Processing), (Job("Hủy").Status, Job("Chạy").Status));
    }

    [Fact]
    public async Task Details_ShowsTheJobWithItsLogsNewestFirst_And404ForAnUnknownJob()
    {
        await CreatePostAsync(await PageAsync(), "Text", "Bài", Later);
        var jobId = Job("Bài").Id;
        Db(db =>
        {
            db.PublishLogs.Add(new PublishLog { PublishJobId = jobId, CreatedAtUtc = DateTime.UtcNow.AddMinutes(-1), Message = "Cũ" });
            db.PublishLogs.Add(new PublishLog { PublishJobId = jobId, CreatedAtUtc = DateTime.UtcNow, Message = "Mới" });
            return db.SaveChanges();
        });

        var html = await ReadAsync(await Client.GetAsync($"/posts/details/{jobId}"));

        Assert.Contains("Page: Trang An", html);
        Assert.Matches("Mới.*Cũ", html.ReplaceLineEndings(""));
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/posts/details/{Guid.NewGuid()}")).StatusCode);
    }
}
