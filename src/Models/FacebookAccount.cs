/*
 * A connected Facebook user; the sync service reuses AccessToken to reread that user's Pages.
 */
namespace AllaNia.Models;

public sealed class FacebookAccount
{
    public Guid Id { get; set; }
    public string FacebookUserId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? AccessToken { get; set; }
    public DateTime? TokenExpiresAtUtc { get; set; }
}
