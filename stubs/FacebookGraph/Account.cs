namespace FacebookGraph;

/// <summary>A user or a Page of the stand-in, with its access token.</summary>
public sealed record Account(string Id, string Name, string Token);
