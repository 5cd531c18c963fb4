/*
 * Downloads the effective web blocklist for a session using the stored bearer token and maps the
 * JSON array to ProctoringBlocklistEntry values. Blank input, no token, a non-success status,
 * malformed JSON or rows, or a token that changed mid-request each yield null rather than a
 * partial list. Cancellation requested through the caller's token still throws.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlvaTo.Service.Auth;

namespace AlvaTo.Service.Backend;

public sealed class ProctoringWebBlocklistClient
{
    private readonly HttpClient _http;
    private readonly ITokenStore _tokens;

    public ProctoringWebBlocklistClient(HttpClient http, ITokenStore tokens)
    {
        _http = http;
        _tokens = tokens;
    }

    /// <summary>
    /// Returns the hex-encoded SHA-256 of the UTF-8 token, or null when there is no usable token;
    /// the raw token itself is never returned.
    /// </summary>
    internal async Task<string?> GetAuthenticationStampAsync(CancellationToken ct)
    {
        var token = await _tokens.GetAsync(ct).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(token)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }

    public async Task<IReadOnlyList<ProctoringBlocklistEntry>?> FetchAsync(
        string sessionId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return null;

        try
        {
            var token = await _tokens.GetAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(token)) return null;

            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                "proctoring/blocklist/effective?sessionId="
                + Uri.EscapeDataString(sessionId));
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                token);

            using var response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            // Caps the buffered body at 1,048,576 bytes before it is read into a string.
            await response.Content
                .LoadIntoBufferAsync(
                    1048576L,
                    ct)
                .ConfigureAwait(false);
            var body = await response.Content
                .ReadAsStringAsync(ct)
                .ConfigureAwait(false);

            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return null;

            var entries = new List<ProctoringBlocklistEntry>();
            foreach (var row in document.RootElement.EnumerateArray())
            {
                // One malformed row rejects the whole list, not just that row.
                if (row.ValueKind != JsonValueKind.Object) return null;
                // Rows typed as programs are skipped before validation, so they need no id or URL
                // fields.
                if (Read(row, "type") == "program") continue;

                var id = Read(row, "id");
                var scope = Read(row, "scope");
                var category = Read(row, "category");
                var pattern = Read(row, "urlPattern");
                if (string.IsNullOrWhiteSpace(id)
                    || string.IsNullOrWhiteSpace(scope)
                    || string.IsNullOrWhiteSpace(category)
                    || string.IsNullOrWhiteSpace(pattern))
                {
                    return null;
                }

                // Only an explicit JSON false makes an entry inactive; a missing property, true,
                // or any other kind such as a string counts as active.
                var active = !row.TryGetProperty("isActive", out var activeValue)
                    || activeValue.ValueKind != JsonValueKind.False;
                entries.Add(new ProctoringBlocklistEntry(
                    scope,
                    category,
                    pattern,
                    active));
            }

            // Reads the token again after the download. If it changed meanwhile, for example
            // through a refresh, the list is dropped, so a list fetched with older credentials is
            // not returned.
            var tokenAfter = await _tokens.GetAsync(ct).ConfigureAwait(false);
            return string.Equals(token, tokenAfter, StringComparison.Ordinal)
                ? entries.AsReadOnly()
                : null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Yields a value only for JSON string properties; numbers, nulls or absent names give null.
    /// </summary>
    private static string? Read(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
