/*
 * Wires MVC with in-memory session, a SQLite context, Facebook and storage settings, typed HTTP
 * clients for login and sync, and the background publish worker; the root redirects to /posts.
 */
using AllaNia.Data;
using AllaNia.Options;
using AllaNia.Services;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllersWithViews();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddDbContext<AppDbContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("Default")));
builder.Services.Configure<FacebookOptions>(builder.Configuration.GetSection("Facebook"));
builder.Services.Configure<StorageOptions>(builder.Configuration.GetSection("Storage"));
// Lets multipart uploads reach 1 GiB, 1024 × 1024 × 1024 = 1,073,741,824 bytes.
builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = 1024L * 1024L * 1024L);
builder.Services.AddHttpClient<FacebookOAuthService>();
builder.Services.AddHttpClient<FacebookSyncService>();
builder.Services.AddHostedService<PublishWorker>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // Creates the schema only if the database has no tables; an existing schema is never altered.
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
}

app.UseSession();
app.MapControllers();
app.MapGet("/", () => Results.Redirect("/posts"));

app.Run();
