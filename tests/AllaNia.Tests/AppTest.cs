/*
 * Base for the integration tests: each test hosts the app in memory over its own temporary folder
 * for the SQLite file and uploads. Every client the app gets from IHttpClientFactory goes to a
 * second in-memory host running the Facebook stub. Dispose removes both hosts and the folder.
 */
using System.Net;
using System.Text.RegularExpressions;
using AllaNia.Data;
using AllaNia.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace AllaNia.Tests;

public abstract class AppTest : IDisposable
{
    /// <summary>
    /// 09:00 two days ahead in datetime-local form, far enough ahead that the worker leaves a job
    /// scheduled for it alone.
    /// </summary>
    protected static readonly string Later = DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd") + "T09:00";
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    protected readonly WebApplicationFactory<FacebookGraph.Account> Stub = new();
    private readonly WebApplicationFactory<AppDbContext> app;
    protected readonly HttpClient Client;

    protected AppTest()
    {
        app = new WebApplicationFactory<AppDbContext>().WithWebHostBuilder(builder => builder
            .UseSetting("ConnectionStrings:Default", $"Data Source={folder}/test.db")
            .UseSetting("Storage:RootPath", folder)
            .ConfigureServices(services => services.ConfigureAll<HttpClientFactoryOptions>(options =>
                options.HttpMessageHandlerBuilderActions.Add(handler => handler.PrimaryHandler = Stub.Server.CreateHandler()))));
        // Redirects aren't followed, so tests can read Location; the client keeps cookies, so
        // session and antiforgery cookies carry between calls.
        Client = app.CreateClient(new() { AllowAutoRedirect = false });
    }

    /// <summary>
    /// A new scope and context per call, so reads see saved rows, not tracked copies.
    /// </summary>
    protected T Db<T>(Func<AppDbContext, T> use)
    {
        using var scope = app.Services.CreateScope();
        return use(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    protected PublishJob Job(string caption) => Db(db => db.PublishJobs.Single(x => x.Content.Caption == caption));

    protected async Task<string> ReadAsync(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Redirect)
            response = await Client.GetAsync(response.Headers.Location);
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    protected async Task<HttpResponseMessage> PostAsync(string url, MultipartFormDataContent? form = null)
    {
        // Scrapes the token from the hidden antiforgery input on the create page; its cookie is
        // already on this client.
        var token = Regex.Match(await ReadAsync(await Client.GetAsync("/posts/create")), "Token\" type=\"hidden\" value=\"([^\"]+)");
        form ??= [];
        form.Add(new StringContent(token.Groups[1].Value), "__RequestVerificationToken");
        return await Client.PostAsync(url, form);
    }

    protected async Task<string> ConnectAsync(string answer)
    {
        var connect = await Client.GetAsync("/auth/facebook/connect");
        // Plays the browser: appends the answer, such as decision=deny, to the dialog address the
        // app redirected to, so the stub answers at once.
        var dialog = await Stub.CreateClient(new() { AllowAutoRedirect = false }).GetAsync($"{connect.Headers.Location}&{answer}");
        return await ReadAsync(await Client.GetAsync(dialog.Headers.Location));
    }

    protected async Task<Guid> PageAsync()
    {
        await ConnectAsync("decision=allow&name=An&pageNames=Trang An");
        return Db(db => db.FacebookPages.Single().Id);
    }

    protected Task<HttpResponseMessage> CreatePostAsync(Guid? pageId, string type, string caption, string? scheduledLocal, string? fileName = null)
    {
        // A null pageId sends an empty pageIds, since a null Nullable<Guid> gives an empty string
        // from ToString.
        var form = new MultipartFormDataContent
        {
            { new StringContent(type), "type" },
            { new StringContent(caption), "caption" },
            { new StringContent(scheduledLocal is null ? "now" : "schedule"), "scheduleMode" },
            { new StringContent(scheduledLocal ?? ""), "scheduledLocal" },
            { new StringContent(pageId.ToString() ?? ""), "pageIds" },
        };
        if (fileName is not null)
            form.Add(new ByteArrayContent([1, 2, 3]), "media", fileName);
        return PostAsync("/posts/create", form);
    }

    protected async Task<PublishJob> WaitAsync(string caption, Func<PublishJob, bool> done)
    {
        // Up to 100 polls 100 ms apart, about 10 seconds; on timeout the job returns as it is, for
        // the caller to assert.
        for (var i = 0; i < 100 && !done(Job(caption)); i++)
            await Task.Delay(100);
        return Job(caption);
    }

    public void Dispose()
    {
        app.Dispose();
        Stub.Dispose();
        // Pooled SQLite connections can keep test.db open and stop the folder's deletion.
        SqliteConnection.ClearAllPools();
        Directory.Delete(folder, true);
    }
}
