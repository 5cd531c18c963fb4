using AlvaTo.Common.Configuration;

namespace AlvaTo.Service.Backend;

/// <summary>
/// Settings for calls to the classroom REST API. The base URL defaults to the API host of the
/// build channel and can be replaced when the options are built.
/// </summary>
public sealed class RestApiOptions
{
    /// <summary>Absolute API root; routes such as "proctoring/..." resolve against it.</summary>
    public Uri BaseUrl { get; init; } = new(NativeClientEnvironment.Current.ApiBaseUrl);

    /// <summary>First retry delay; later retries wait a multiple of it.</summary>
    public TimeSpan InitialBackoff { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Upper bound for one request, retries excluded.</summary>
    public TimeSpan PerRequestTimeout { get; init; } = TimeSpan.FromSeconds(15);
}
