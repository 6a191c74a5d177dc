namespace Ralratec.AspNetCore;

/// <summary>
/// The signed-in end user. <see cref="UserId"/> never leaves the server: Ralratec sees only the
/// one-way reference derived from it.
/// </summary>
public sealed record RalratecUser(string UserId, string? DisplayName, bool IsAdmin, string? SubOrgId);
