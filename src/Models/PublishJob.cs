/*
 * Publishing one content to one Page: the worker takes Pending jobs once ScheduledAtUtc passes,
 * counts failures in RetryCount and keeps the latest message in LastError.
 */
namespace AllaNia.Models;

public sealed class PublishJob
{
    public Guid Id { get; set; }
    public Content Content { get; set; } = null!;
    public Guid FacebookPageId { get; set; }
    public FacebookPage FacebookPage { get; set; } = null!;
    public DateTime ScheduledAtUtc { get; set; }
    public PublishStatus Status { get; set; }
    public int RetryCount { get; set; }
    public string? LastError { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? FinishedAtUtc { get; set; }
}
