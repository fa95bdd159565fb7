/*
 * Value-compared record holding a single error message string.
 */
namespace Harbor.Core;

public sealed record ErrorResponse(string Error);
