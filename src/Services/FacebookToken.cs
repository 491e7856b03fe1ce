namespace AllaNia.Services;

public sealed record FacebookToken(string AccessToken, long? ExpiresInSeconds);
