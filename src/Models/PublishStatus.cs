/*
 * Lifecycle states of a publish job, numbered 0 to 4.
 */
namespace AllaNia.Models;

public enum PublishStatus
{
    Pending = 0,
    Processing = 1,
    Success = 2,
    Failed = 3,
    Cancelled = 4
}
