namespace AllaNia.Services;

public sealed record FacebookProfile(string Id, string Name);
