/*
 * A Page under an account; AccessToken is the Page's posting token, and IsActive says whether the
 * latest sync listed it.
 */
namespace AllaNia.Models;

public sealed class FacebookPage
{
    public Guid Id { get; set; }
    public Guid FacebookAccountId { get; set; }
    public FacebookAccount FacebookAccount { get; set; } = null!;
    public string FacebookPageId { get; set; } = "";
    public string Name { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public bool IsActive { get; set; }
}
