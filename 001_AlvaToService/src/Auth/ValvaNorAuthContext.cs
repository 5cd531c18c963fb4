namespace AlvaTo.Service.Auth;

/// <summary>
/// Short-lived login artefacts transferred from AlvaTo Login into the service process.
/// This is intentionally separate from the long-lived AlvaTo token: it exists only so the
/// office app can silently reacquire the cloud-scoped ValvaNor token when that token expires.
/// </summary>
public sealed record ValvaNorAuthContext(
    string AccessToken,
    string? RefreshToken,
    string? ActivationMintToken,
    string? TenantId,
    DateTimeOffset? SessionExpiresAt)
{
    /// <summary>
    /// True when the context carries REAL session bootstrap input: the shell's current access
    /// token plus an actual credential input for silent re-acquisition — the minted activation
    /// token or a real refresh token. A present-but-blank refresh token is not a credential and
    /// must not mask an otherwise-unusable context.
    /// </summary>
    public bool HasSilentActivationInputs =>
        !string.IsNullOrWhiteSpace(AccessToken)
        && (!string.IsNullOrWhiteSpace(ActivationMintToken) || !string.IsNullOrWhiteSpace(RefreshToken));
}
