/*
 * Immutable records carrying login input, the token result with its expiry and user, and
 * password-change input, all compared by value.
 */
namespace Harbor.Core;

public sealed record LoginRequest(string Username, string Password, string Device = "");

public sealed record UserInfo(long Id, string Username, bool IsAdmin);

public sealed record LoginResponse(string Token, DateTimeOffset ExpiresAt, UserInfo User);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
