using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AlvaTo.Service.Auth;
using AlvaTo.Service.Backend.Models;

namespace AlvaTo.Service.Backend;

/// <summary>
/// <see cref="IRestApiClient"/> over HttpClient. Routes are relative to
/// <see cref="RestApiOptions.BaseUrl"/>; every call reads the token again and sends it as a
/// bearer credential.
/// </summary>
public sealed class RestApiClient : IRestApiClient
{
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly ITokenStore _tokens;
    private readonly RestApiOptions _options;

    public RestApiClient(HttpClient http, ITokenStore tokens, RestApiOptions options)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(options);
        if (!options.BaseUrl.IsAbsoluteUri || options.BaseUrl.Scheme is not ("https" or "http"))
            throw new ArgumentException("An HTTP API base URL is required.", nameof(options));
        _http = http;
        _tokens = tokens;
        _options = options;
    }

    /// <summary>
    /// GET classrooms/active?clientId=… . No token, 404 and 204 all mean no class.
    /// </summary>
    public Task<ActiveClassroomResponse?> GetActiveClassroomAsync(string clientId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        return GetAsync<ActiveClassroomResponse>(
            "classrooms/active?clientId=" + Uri.EscapeDataString(clientId), ct);
    }

    /// <summary>GET programs, answered as { programs: [...] }.</summary>
    public async Task<IReadOnlyList<ProgramResponse>> GetProgramsAsync(CancellationToken ct)
    {
        var response = await GetAsync<ProgramsResponse>("programs", ct).ConfigureAwait(false);
        return response?.Programs ?? [];
    }

    /// <summary>GET programconfigs?groupId=…, answered as { programconfigs: [...] }.</summary>
    public async Task<IReadOnlyList<ProgramconfigResponse>> GetProgramconfigsByGroupIdAsync(
        string groupId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);
        var response = await GetAsync<ProgramconfigsResponse>(
            "programconfigs?groupId=" + Uri.EscapeDataString(groupId), ct).ConfigureAwait(false);
        return response?.Programconfigs ?? [];
    }

    /// <summary>
    /// GET proctoring/{sessionId}/programs, answered as an array. Failures give null rather than an
    /// exception, so the caller keeps its current rows.
    /// </summary>
    public async Task<IReadOnlyList<ProctoringSessionProgram>?> GetProctoringProgramsAsync(
        string sessionId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return null;
        try
        {
            return await GetAsync<ProctoringSessionProgram[]>(
                $"proctoring/{Uri.EscapeDataString(sessionId)}/programs", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException ||
                                   (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return null;
        }
    }

    /// <summary>
    /// Sends one authorized GET. Returns default without a token or for 204/404, throws
    /// HttpRequestException for other failures and TaskCanceledException when the per-request
    /// timeout passes.
    /// </summary>
    private async Task<T?> GetAsync<T>(string route, CancellationToken ct)
    {
        var token = await _tokens.GetAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token)) return default;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_options.PerRequestTimeout);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_options.BaseUrl, route));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
            .ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent) return default;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(s_json, timeout.Token).ConfigureAwait(false);
    }
}
