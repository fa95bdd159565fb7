namespace Harbor.Core;

/// <summary>Request limits and defaults of the API.</summary>
public static class ApiLimits
{
    /// <summary>Ceiling for the number of entries in one missing-content query.</summary>
    public const int MaxMissingQuery = 100_000;

    /// <summary>Body ceiling for a build request (64 MiB).</summary>
    public const long MaxBuildRequestBytes = 64L * 1024 * 1024;

    /// <summary>Per-session playtime sanity cap (one day).</summary>
    public const long MaxPlaytimeSeconds = 24 * 3600;

    /// <summary>
    /// Lower bound for password length; shorter passwords fall below this limit.
    /// </summary>
    public const int MinPasswordLength = 8;

    /// <summary>
    /// Channel name used as the default when a request gives none.
    /// </summary>
    public const string DefaultChannel = "live";
}
