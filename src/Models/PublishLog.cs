/*
 * A timestamped progress or failure message the worker writes for one job.
 */
namespace AllaNia.Models;

public sealed class PublishLog
{
    public Guid Id { get; set; }
    public Guid PublishJobId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string Message { get; set; } = "";
}
