namespace AlvaTo.Service.Backend;

/// <summary>
/// The claims of an LMS token that the media server's join-room needs.
/// </summary>
/// <param name="ClientId">The "clientId" claim; always present.</param>
/// <param name="UserRole">The "userRole" claim, or null when the token has none.</param>
/// <param name="SchoolId">The "schoolId" claim, or null when the token has none.</param>
public sealed record JwtIdentity(string ClientId, string? UserRole, string? SchoolId);
