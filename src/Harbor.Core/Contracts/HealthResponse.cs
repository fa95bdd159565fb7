/*
 * Value-compared record holding a name, a version and a server timestamp.
 */
namespace Harbor.Core;

public sealed record HealthResponse(string Name, string Version, DateTimeOffset ServerTime);
