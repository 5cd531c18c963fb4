namespace AlvaTo.Service.Auth;

/// <summary>
/// Identity claims read from the sign-in token: the client id that doubles as the media peer id,
/// and the role and school sent along with join-room.
/// </summary>
public sealed record JwtIdentity(string ClientId, string? UserRole, string? SchoolId);
