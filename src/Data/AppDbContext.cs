/*
 * Entity Framework Core context over the five stored entity types, each exposed through Set<T>();
 * the tests also use this type to find the app's assembly.
 */
using AllaNia.Models;
using Microsoft.EntityFrameworkCore;

namespace AllaNia.Data;

public sealed class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    public DbSet<FacebookAccount> FacebookAccounts => Set<FacebookAccount>();
    public DbSet<FacebookPage> FacebookPages => Set<FacebookPage>();
    public DbSet<Content> Contents => Set<Content>();
    public DbSet<PublishJob> PublishJobs => Set<PublishJob>();
    public DbSet<PublishLog> PublishLogs => Set<PublishLog>();
}
