/*
 * A post: its type, caption, a title that only reels send, attached media, and the jobs publishing
 * it.
 */
namespace AllaNia.Models;

public sealed class Content
{
    public Guid Id { get; set; }
    public ContentType Type { get; set; }
    public string Caption { get; set; } = "";
    public string? Title { get; set; }
    public List<ContentMedia> Media { get; set; } = [];
    public List<PublishJob> PublishJobs { get; set; } = [];
}
