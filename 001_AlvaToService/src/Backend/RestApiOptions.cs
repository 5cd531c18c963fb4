using AlvaTo.Common.Configuration;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Where and how the LMS REST API is called. The base URL comes from the release channel's
/// environment unless <see cref="ApiBaseUrlEnvVar"/> overrides it.
/// </summary>
public sealed class RestApiOptions
{
    /// <summary>Overrides the API base URL, for example to reach a local stand-in.</summary>
    public const string ApiBaseUrlEnvVar = "ALVATO_API_BASE_URL";

    /// <summary>Absolute http(s) base that relative routes resolve against; ends with a slash.</summary>
    public Uri BaseUrl { get; init; } = new(NativeClientEnvironment.Current.ApiBaseUrl, UriKind.Absolute);

    /// <summary>Upper bound of one request, from send to the last byte read.</summary>
    public TimeSpan PerRequestTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Delay before the first retry of callers that retry; later retries grow from it.</summary>
    public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Reads <see cref="ApiBaseUrlEnvVar"/>. A missing or unusable value keeps the channel default;
    /// a path without a trailing slash gets one, so "http://127.0.0.1:5080/v3" resolves routes
    /// under /v3/.
    /// </summary>
    public static RestApiOptions FromEnvironment(Func<string, string?>? reader = null)
    {
        reader ??= Environment.GetEnvironmentVariable;
        var raw = reader(ApiBaseUrlEnvVar)?.Trim();
        if (string.IsNullOrEmpty(raw) ||
            !Uri.TryCreate(raw.EndsWith('/') ? raw : raw + "/", UriKind.Absolute, out var configured) ||
            configured.Scheme is not ("http" or "https"))
        {
            return new RestApiOptions();
        }

        return new RestApiOptions { BaseUrl = configured };
    }
}
