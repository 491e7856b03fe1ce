/*
 * Facebook app settings from the Facebook configuration section, for dialog and Graph addresses.
 */
namespace AllaNia.Options;

public sealed class FacebookOptions
{
    public string AppId { get; set; } = "";
    public string AppSecret { get; set; } = "";
    public string GraphApiVersion { get; set; } = "";
    public string OAuthCallbackPath { get; set; } = "";
    public string Scopes { get; set; } = "";
    public string GraphApiBaseUrl { get; set; } = "";
    public string DialogBaseUrl { get; set; } = "";

    /// <summary>
    /// Joins the parts with plain slashes: base B, version v1 and path me?fields=id give
    /// B/v1/me?fields=id.
    /// </summary>
    public string GraphUrl(string path) => $"{GraphApiBaseUrl}/{GraphApiVersion}/{path}";
}
