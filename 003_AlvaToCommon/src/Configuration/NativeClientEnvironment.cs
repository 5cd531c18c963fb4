/*
 * Maps a build's release channel to the set of endpoints the native client uses. "stable" selects
 * the production hosts, and "alpha" and "beta" share the development hosts. Any other channel
 * throws ArgumentOutOfRangeException.
 */
using AlvaTo.Common.Bridge;

namespace AlvaTo.Common.Configuration;

public sealed record NativeClientEnvironment(
    string Name,
    string StudentWebUrl,
    string ApiBaseUrl,
    string MediaServerUrl)
{
    public static NativeClientEnvironment FromIdentity(NativeClientIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // Matching is exact and case-sensitive, so "Stable" or " stable" falls through to the
        // throwing arm.
        return identity.BuildChannel switch
        {
            "stable" => new NativeClientEnvironment(
                "production",
                "https://student.example",
                "https://api.example/v3/",
                "https://media.example"),
            "alpha" or "beta" => new NativeClientEnvironment(
                "development",
                "https://dev-student.example",
                "https://dev-api.example/v3/",
                "https://dev-media.example"),
            _ => throw new ArgumentOutOfRangeException(
                nameof(identity),
                identity.BuildChannel,
                "A supported native release channel is required."),
        };
    }

    /// <summary>
    /// Ingest endpoint derived from <see cref="ApiBaseUrl"/>, so every consumer uses the same host.
    /// </summary>
    public string ValvanorIngestUrl => new Uri(new Uri(ApiBaseUrl, UriKind.Absolute), "valvanor/api/v1/engine/ingest").AbsoluteUri;

    /// <summary>
    /// Resolved once in the type's static initialization from this assembly's identity, so an
    /// unsupported channel makes the first access fail with a TypeInitializationException.
    /// </summary>
    public static NativeClientEnvironment Current { get; } = FromIdentity(NativeClientIdentity
        .FromAssembly(typeof(NativeClientEnvironment).Assembly));
}
