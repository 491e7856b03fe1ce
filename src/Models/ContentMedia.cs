/*
 * A stored upload; the worker reads FilePath and names photo parts with OriginalFileName.
 */
namespace AllaNia.Models;

public sealed class ContentMedia
{
    public Guid Id { get; set; }
    public string FilePath { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long SizeBytes { get; set; }
}
