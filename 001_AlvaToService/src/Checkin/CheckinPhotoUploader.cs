/*
 * Validates a base64 check-in photo as a size-bounded JPEG and then posts it as JSON to a
 * per-session, per-client route with up to three attempts. Every attempt is tied to one session
 * snapshot generation and one bearer token: before building a request, and again after any
 * response arrives, it checks that both still hold, and it returns a status string instead of
 * acting on stale authority. Only timeouts, transport errors and transient statuses are retried,
 * with a linearly growing delay. Failures come back as a result record rather than exceptions,
 * except when the caller cancels.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using AlvaTo.Service.Auth;
using AlvaTo.Service.Backend;

namespace AlvaTo.Service.Checkin;

/// <summary>Domain-free, generation-checked result of a best-effort check-in photo upload.</summary>
public sealed record CheckinPhotoUploadResult(bool Ok, string Status);

/// <summary>Uploads only an accepted photo and authentication is re-read before every send/retry.</summary>
public sealed class CheckinPhotoUploader : ICheckinPhotoUploader
{
    public const int MaximumPhotoBytes = 256 * 1024;
    /// <summary>
    /// This is the base64 length of MaximumPhotoBytes: 262144 / 3 rounds up to 87382 groups, and
    /// 87382 * 4 = 349528 characters.
    /// </summary>
    private const int MaximumBase64Characters = 349528;
    private readonly HttpClient _http;
    private readonly ITokenStore _tokens;
    private readonly RestApiOptions _options;
    private readonly ProctoringSessionContext _session;
    private readonly TimeProvider _time;

    /// <summary>
    /// Only an absolute http or https base URL, a positive per-request timeout and a non-negative
    /// backoff are accepted; without a time provider, the system clock is used for timeouts and
    /// delays.
    /// </summary>
    public CheckinPhotoUploader(HttpClient http, ITokenStore tokens, RestApiOptions options,
                                ProctoringSessionContext session, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(session);
        if (!options.BaseUrl.IsAbsoluteUri || options.BaseUrl.Scheme is not ("https" or "http"))
            throw new ArgumentException("An HTTP API base URL is required.", nameof(options));
        if (options.PerRequestTimeout <= TimeSpan.Zero || options.InitialBackoff < TimeSpan.Zero)
            throw new ArgumentException("Invalid request timing options.", nameof(options));
        _http = http; _tokens = tokens; _options = options; _session = session; _time = timeProvider ?? TimeProvider.System;
    }

    public async Task<CheckinPhotoUploadResult> UploadAsync(string sessionId, string clientId,
                                                            string pureBase64, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        string? validation = ValidatePhoto(pureBase64);
        if (validation is not null) return new CheckinPhotoUploadResult(false, validation);

        // This snapshot's generation is the reference that every later StillCurrent check compares
        // against.
        var owner = _session.GetSnapshot();
        if (!Matches(owner.Session, sessionId, clientId))
            return new CheckinPhotoUploadResult(false, "session_mismatch");

        string? token = await _tokens.GetAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token)) return new CheckinPhotoUploadResult(false, "authentication_required");

        // Both identifiers are escaped, so a slash or other reserved character in an id stays
        // inside its own path segment instead of changing the route.
        string route = $"proctoring/{Uri.EscapeDataString(sessionId)}/students/{Uri.EscapeDataString(clientId)}/photo";
        var url = new Uri(_options.BaseUrl, route);
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (!StillCurrent(owner.Generation, sessionId, clientId))
                return new CheckinPhotoUploadResult(false, "session_changed");

            // Re-read authentication before construction and again immediately before dispatch. A photo belongs to one
            // bearer token generation; if credentials changed while preserving session/acceptance identity, that
            // certainty expired—never send (including retries) with the prior generation or proceed from delay.
            string? creation = token;
            token = await _tokens.GetAsync(ct).ConfigureAwait(false);
            if (!string.Equals(creation, token, StringComparison.Ordinal))
                return new CheckinPhotoUploadResult(false, "authentication_changed");
            if (!StillCurrent(owner.Generation, sessionId, clientId))
                return new CheckinPhotoUploadResult(false, "session_changed");

            // Each attempt gets its own timeout linked to the caller's token, so a slow attempt
            // can be abandoned and retried without cancelling the whole upload.
            using var attemptTimeout = new CancellationTokenSource(_options.PerRequestTimeout, _time);
            using var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, attemptTimeout.Token);
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = JsonContent.Create(new { image_data = pureBase64 });
            try
            {
                // Only the headers are awaited and the body is never read, because the outcome
                // depends on the status code alone.
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                                                           attemptCancellation.Token).ConfigureAwait(false);
                // A caller cancellation throws here, and the catch filter below lets it propagate
                // instead of swallowing it as a retryable timeout.
                ct.ThrowIfCancellationRequested();
                // If credentials rotated while the provider was blocked, do not interpret that response as success
                // for a photo attempt created under the earlier bearer generation.
                if (!StillCurrent(owner.Generation, sessionId, clientId))
                    return new CheckinPhotoUploadResult(false, "session_changed");
                string? current = await _tokens.GetAsync(ct).ConfigureAwait(false);
                if (!string.Equals(token, current, StringComparison.Ordinal))
                    return new CheckinPhotoUploadResult(false, "authentication_changed");
                // A post-dispatch token refresh may have explicitly rejected/requested reacquisition of the prior
                // identity. Only respond after the current session generation confirms that authority independently.
                if (!StillCurrent(owner.Generation, sessionId, clientId))
                    return new CheckinPhotoUploadResult(false, "session_changed");
                if (response.IsSuccessStatusCode) return new CheckinPhotoUploadResult(true, "uploaded");
                // A non-transient failure such as 400 or 401 ends the loop at once with no retry.
                if (!IsTransient(response.StatusCode)) return new CheckinPhotoUploadResult(false, "upload_rejected");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (HttpRequestException) { }

            // The delay grows linearly; with a 2 second initial backoff it waits 2 s after attempt
            // 1 and 4 s after attempt 2, and nothing after attempt 3.
            if (attempt < 3) await Task.Delay(_options.InitialBackoff * attempt, _time, ct).ConfigureAwait(false);
        }
        // Reached only when all three attempts timed out, hit transport errors or got transient
        // statuses.
        return new CheckinPhotoUploadResult(false, "upload_failed");
    }

    /// <summary>
    /// Reads a fresh snapshot, so a session that was replaced and then restored with the same ids
    /// still fails on its changed generation.
    /// </summary>
    private bool StillCurrent(long generation, string sessionId, string clientId)
    {
        var currentIdentity = _session.GetSnapshot();
        return currentIdentity.Generation == generation &&
               Matches(currentIdentity.Session, sessionId, clientId);
    }

    /// <summary>
    /// Ids are compared ordinally, and only the waiting, active and paused states, in any letter
    /// case, count as open.
    /// </summary>
    private static bool Matches(ProctoringSessionSnapshot? current, string sessionId, string clientId) =>
        current is not null &&
        string.Equals(current.SessionId, sessionId, StringComparison.Ordinal) &&
        string.Equals(current.ClientId, clientId, StringComparison.Ordinal) &&
        (string.Equals(current.State, "waiting", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(current.State, "active", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(current.State, "paused", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Covers 408, 429 and every status of 500 or above; every other unsuccessful status counts as
    /// a final rejection.
    /// </summary>
    private static bool IsTransient(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status >= 500;

    /// <summary>
    /// Returns null when the photo is acceptable, otherwise a short status string that the caller
    /// returns unchanged.
    /// </summary>
    private static string? ValidatePhoto(string photo)
    {
        if (string.IsNullOrWhiteSpace(photo)) return "missing";
        // Oversized input is rejected by its length before any decoding.
        if (photo.Length > MaximumBase64Characters) return "photo_too_large";
        // Every 4 characters decode to at most 3 bytes; for example, 8 characters give a buffer of
        // 6 + 3 = 9 bytes, so the decoder never runs out of room.
        byte[] decoded = GC.AllocateUninitializedArray<byte>((photo.Length / 4) * 3 + 3);
        try
        {
            if (!Convert.TryFromBase64String(photo, decoded, out int length)) return "invalid_photo";
            // The length check on the characters is approximate, so the exact decoded byte count
            // is checked against the limit as well.
            if (length > MaximumPhotoBytes) return "photo_too_large";
            return IsJpegContainer(decoded.AsSpan(0, length)) ? null : "invalid_photo";
        }
        finally { CryptographicOperations.ZeroMemory(decoded); }
    }

    /// <summary>
    /// Walks the marker structure from SOI to EOI and returns true only when a valid frame header
    /// comes before a scan and EOI is the final byte.
    /// </summary>
    private static bool IsJpegContainer(ReadOnlySpan<byte> bytes)
    {
        // The photo contract is a JPEG file, not merely two envelope bytes. Structurally validate the markers,
        // the frame dimensions, and SOS-before-EOI.
        if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8) return false;
        int index = 2; bool hasFrame = false, hasScan = false;
        while (index < bytes.Length)
        {
            // Inside entropy-coded scan data, bytes other than 0xFF are skipped.
            if (hasScan && bytes[index] != 0xFF) { index++; continue; }
            if (bytes[index++] != 0xFF) return false;
            while (index < bytes.Length && bytes[index] == 0xFF) index++;
            // Input that ends in fill bytes without a marker code is rejected.
            if (index >= bytes.Length) return false;
            byte marker = bytes[index++];
            // Inside scan data, stuffed zero bytes and restart markers carry no segment.
            if (hasScan && marker is 0x00 or (>= 0xD0 and <= 0xD7)) continue;
            // Any bytes after EOI make the file invalid, as does reaching EOI before both a frame
            // and a scan have been seen.
            if (marker == 0xD9) return hasFrame && hasScan && index == bytes.Length;
            // A stuffed zero or a second SOI is not a valid segment marker.
            if (marker is 0x00 or 0xD8) return false;
            if (index + 2 > bytes.Length) return false;
            // The big-endian segment length counts its own two bytes, so a value below 2 cannot be
            // valid.
            int segmentLength = (bytes[index] << 8) | bytes[index + 1];
            if (segmentLength < 2 || index + segmentLength > bytes.Length) return false;
            // SOF markers are C0 to CF, excluding C4, C8 and CC, which are different segment types
            // in that range.
            bool frame = marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC);
            // The height is read at offset 3, the width at offset 4 and the component count at
            // offset 7; each side must be 1 to 4096, and the length must equal 8 + 3 per
            // component, for example 17 for three components.
            if (frame && (segmentLength < 11 || (bytes[index + 3] << 8 | bytes[index + 4]) is < 1 or > 4096 ||
                          (bytes[index + 5] << 8 | bytes[index + 6]) is < 1 or > 4096 ||
                          bytes[index + 7] == 0 || segmentLength != 8 + 3 * bytes[index + 7])) return false;
            // SOS is only accepted after a frame header, and its segment must be at least 6 bytes
            // long.
            if (frame) hasFrame = true; if (marker == 0xDA) { if (!hasFrame || segmentLength < 6) return false; hasScan = true; }
            index += segmentLength;
        }
        // Running out of bytes without reaching EOI means the file is truncated.
        return false;
    }
}
