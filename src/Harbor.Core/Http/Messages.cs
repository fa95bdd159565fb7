namespace Harbor.Core;

/// <summary>Lightweight summary of a build returned to callers.</summary>
public sealed record BuildSummary(long Id, string Version, long TotalSize, int FileCount, string Notes, DateTimeOffset CreatedAt);

/// <summary>Game id with channel → current build mapping and playtime stats.</summary>
public sealed record GameInfo(
    string Id,
    string Title,
    string Description,
    IReadOnlyDictionary<string, BuildSummary?> Channels,
    long PlaytimeSeconds,
    DateTimeOffset? LastPlayed);

/// <summary>Create or update a game entry.</summary>
public sealed record GameUpsert(string Id, string Title, string Description = "");

/// <summary>Server-side chunk dedupe check.</summary>
public sealed record MissingChunksRequest(IReadOnlyList<string> Ids);

/// <summary>Server-side chunk dedupe response.</summary>
public sealed record MissingChunksResponse(IReadOnlyList<string> Missing);

/// <summary>Upload a build signed envelope and make it current on a channel.</summary>
public sealed record CreateBuildRequest(SignedEnvelope Envelope, string Channel);

/// <summary>Promote a build to a channel.</summary>
public sealed record SetChannelRequest(long BuildId);

/// <summary>Record playtime seconds for a game.</summary>
public sealed record PlaytimeRequest(long Seconds);

/// <summary>Sent on the api/events stream after "event: build" when a channel gets a new build.</summary>
public sealed record BuildEvent(string GameId, string Channel, BuildSummary Build);
